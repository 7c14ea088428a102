/*
 * Helpers for a grid game: colour conversion, edge-triggered gamepad and keyboard input, and board
 * rules on integer grids. The input methods must be called once per frame with the same PadState
 * passed by ref, because each call writes back the held state that the next call compares against.
 * CheckDirections also carries fractional cursor movement between frames in fX and fY. Board
 * methods work either on Logic directly or on int copies made by GetGridCopies or CopyGrid.
 * CanPlacePiece and WillPower test a piece's offset cells. PlacePiece and PlaceNode write state
 * and then run the recursive flood from every core, which sets per-player power bits, counts lit
 * nodes as score and consumes adjacent super nodes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace Connexus
{
    /// <summary>
    /// All members are static and the class holds no state of its own, so every call gets its
    /// context through Logic or the arrays passed in.
    /// </summary>
    class Utilities
    {
        // This is silly; here just because Color doesn't have an explicit constructor for floats.
        public static void BuildColor(float red, float green, float blue, float alpha, ref Color dest)
        {
            // Packs alpha into the top byte, then blue, green and red down to the low byte. Each
            // channel is 255 times its float, truncated by the byte cast, so 0.5 gives 127 and 1.0
            // gives 255.
            dest.PackedValue = (uint)((uint)((byte)(255.0f * blue) * 65536) + (byte)(255.0f * green) * 256 + (byte)(255.0f * red) + (byte)(255.0f * alpha) * 16777216);
        }

        /// <summary>
        /// Divides each byte by 255 to get a channel from 0 to 1, and drops alpha.
        /// </summary>
        public static void ColorToVec3(Color input, ref Vector3 output)
        {
            output.X = input.R / 255.0f;
            output.Y = input.G / 255.0f;
            output.Z = input.B / 255.0f;
        }
        public static Vector3 ColorToVec3(Color input)
        {
            Vector3 output = Vector3.One;
            ColorToVec3(input, ref output);
            return output;
        }
        /// <summary>
        /// Clamps each channel to 0..1 so the byte cast in BuildColor cannot wrap, and fixes alpha
        /// at 1. Example: (1.5, -0.2, 0.5) becomes red 255, green 0, blue 127.
        /// </summary>
        public static void Vec3ToColor(Vector3 input, ref Color output)
        {
            float red = Math.Max(Math.Min(input.X, 1.0f), 0.0f);
            float green = Math.Max(Math.Min(input.Y, 1.0f), 0.0f);
            float blue = Math.Max(Math.Min(input.Z, 1.0f), 0.0f);

            BuildColor(red, green, blue, 1.0f, ref output);
        }
        public static Color Vec3ToColor(Vector3 input)
        {
            Color output = Color.White;
            Vec3ToColor(input, ref output);
            return output;
        }


        /// <summary>
        /// Player 0 reads all four pads, 1 to 4 reads only that pad, and any other value reads no
        /// pad but still reads the keyboard. PreviousState must be the same struct on every frame.
        /// </summary>
        public static void CheckButtons(int Player, out bool A, out bool B, out bool X, out bool Y, ref PadState PreviousState)
        {
            // Outputs start false so that OR-ing over the pads and keys below gives true if any
            // source holds the button.
            A = B = X = Y = false;
            for (int i = 1; i < 5; ++i)
            {
                if (Player == i || Player == 0)
                {
                    // The cast binds before the subtraction, so player i reads pad index i-1.
                    // Disconnected pads are skipped.
                    if (GamePad.GetState((PlayerIndex) i - 1).IsConnected)
                    {
                        A |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.A == ButtonState.Pressed);
                        B |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.B == ButtonState.Pressed);
                        X |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.X == ButtonState.Pressed);
                        Y |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.Y == ButtonState.Pressed);
                    }
                }
            }

            // The keyboard is read whatever Player is, so these keys count for every player.
            A |= Keyboard.GetState().IsKeyDown(Keys.A);
            B |= Keyboard.GetState().IsKeyDown(Keys.B);
            X |= Keyboard.GetState().IsKeyDown(Keys.X);
            Y |= Keyboard.GetState().IsKeyDown(Keys.Y);

            // A button reports true only on the frame it goes from up to down. Holding it gives
            // false until it is released and pressed again.
            bool APressed = A && !PreviousState.A;
            bool BPressed = B && !PreviousState.B;
            bool XPressed = X && !PreviousState.X;
            bool YPressed = Y && !PreviousState.Y;

            // The raw held state is stored before the outputs are replaced with the edges.
            // Swapping these blocks would store the edges and make a held button fire every other
            // frame.
            PreviousState.A = A;
            PreviousState.B = B;
            PreviousState.X = X;
            PreviousState.Y = Y;

            A = APressed;
            B = BPressed;
            X = XPressed;
            Y = YPressed;

        }

        /// <summary>
        /// Same edge-triggered scheme as CheckButtons, for start, back and the shoulder buttons,
        /// using their own fields in PadState.
        /// </summary>
        public static void CheckExtraButtons(int player, out bool start, out bool back, out bool leftBumper, out bool rightBumper,
                                             ref PadState PreviousState)
        {
            start = back = leftBumper = rightBumper = false;
            for (int i = 1; i < 5; ++i)
            {
                if (player == i || player == 0)
                {
                    if (GamePad.GetState((PlayerIndex) i - 1).IsConnected)
                    {
                        start |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.Start == ButtonState.Pressed);
                        back |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.Back == ButtonState.Pressed);
                        leftBumper |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.LeftShoulder == ButtonState.Pressed);
                        rightBumper |= (GamePad.GetState((PlayerIndex) i - 1).Buttons.RightShoulder == ButtonState.Pressed);
                    }
                }
            }
            // Keyboard equivalents: Enter for start, Escape for back, and left and right Control
            // for the bumpers.
            start |= Keyboard.GetState().IsKeyDown(Keys.Enter);
            back |= Keyboard.GetState().IsKeyDown(Keys.Escape);
            leftBumper |= Keyboard.GetState().IsKeyDown(Keys.LeftControl);
            rightBumper |= Keyboard.GetState().IsKeyDown(Keys.RightControl);


            bool startPressed = start && !PreviousState.Start;
            bool backPressed = back && !PreviousState.Back;
            bool leftBumperPressed = leftBumper && !PreviousState.LB;
            bool rightBumperPressed = rightBumper && !PreviousState.RB;
            PreviousState.Start = start;
            PreviousState.Back = back;
            PreviousState.LB = leftBumper;
            PreviousState.RB = rightBumper;
            start = startPressed;
            back = backPressed;
            leftBumper = leftBumperPressed;
            rightBumper = rightBumperPressed;
        }


        public static void CheckDirections(int Player, out bool Left, out bool Right, out bool Up, out bool Down, ref PadState PreviousState)
        {
            // Movement this frame, in cursor cells. Whole steps are taken from the fX and fY
            // accumulators below.
            Vector2 cVelocity = Vector2.Zero;

            for (int i = 1; i < 5; ++i)
            {
                if (Player == i || Player == 0)
                {
                    if (GamePad.GetState((PlayerIndex) i - 1).IsConnected)
                    {
                        // On the first frame of a push (direction not held last frame, and stick
                        // past 0.1 or D-pad down), jump a full step so a tap always moves one
                        // cell. While held, the else branch adds a fraction of a step each frame.
                        // With several pads, a later pad's full step overwrites the value and
                        // fractions add up.
                        if (!PreviousState.Left &&
                            (GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.X < -0.1f || GamePad.GetState((PlayerIndex)i - 1).DPad.Left == ButtonState.Pressed))
                            cVelocity.X = -1f;
                        else if (!PreviousState.Right &&
                            (GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.X > 0.1f || GamePad.GetState((PlayerIndex)i - 1).DPad.Right == ButtonState.Pressed))
                            cVelocity.X = 1f;
                        else
                        {
                            // Stick tilt scales CursorSpeed, so a half-tilted stick repeats about
                            // half as fast. The D-pad adds a full CursorSpeed in its direction.
                            cVelocity.X += GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.X * PreviousState.CursorSpeed;
                            cVelocity.X -= GamePad.GetState((PlayerIndex)i - 1).DPad.Left == ButtonState.Pressed ? PreviousState.CursorSpeed : 0.0f;
                            cVelocity.X += GamePad.GetState((PlayerIndex)i - 1).DPad.Right == ButtonState.Pressed ? PreviousState.CursorSpeed : 0.0f;
                        }

                        // Y runs downward: pushing the stick or D-pad up gives a negative Y, which
                        // later sets Up.
                        if (!PreviousState.Up &&
                            (GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.Y > 0.1f || GamePad.GetState((PlayerIndex)i - 1).DPad.Up == ButtonState.Pressed))
                            cVelocity.Y = -1f;
                        else if (!PreviousState.Down &&
                            (GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.Y < -0.1f || GamePad.GetState((PlayerIndex)i - 1).DPad.Down == ButtonState.Pressed))
                            cVelocity.Y = 1f;
                        else
                        {
                            cVelocity.Y -= GamePad.GetState((PlayerIndex)i - 1).ThumbSticks.Left.Y * PreviousState.CursorSpeed; // Yeah, I realize I flipped the buttons, but it affects behavior for those with a hard time mentally flipping a stick
                            cVelocity.Y -= GamePad.GetState((PlayerIndex)i - 1).DPad.Up == ButtonState.Pressed ? PreviousState.CursorSpeed : 0.0f;
                            cVelocity.Y += GamePad.GetState((PlayerIndex)i - 1).DPad.Down == ButtonState.Pressed ? PreviousState.CursorSpeed : 0.0f;
                        }
                    }
                }
            }

            // Keyboard arrows follow the same first-press and repeat rule, applied on top of any
            // pad value.
            if (Keyboard.GetState().IsKeyDown(Keys.Left) && !PreviousState.Left)
                cVelocity.X = -1f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Left))
                cVelocity.X -= PreviousState.CursorSpeed;
            if (Keyboard.GetState().IsKeyDown(Keys.Right) && !PreviousState.Right)
                cVelocity.X = 1f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Right))
                cVelocity.X += PreviousState.CursorSpeed;

            if (Keyboard.GetState().IsKeyDown(Keys.Up) && !PreviousState.Up)
                cVelocity.Y = -1f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Up))
                cVelocity.Y -= PreviousState.CursorSpeed;
            if (Keyboard.GetState().IsKeyDown(Keys.Down) && !PreviousState.Down)
                cVelocity.Y = 1f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Down))
                cVelocity.Y += PreviousState.CursorSpeed;
            // Add this frame's movement. The carried fraction is dropped once velocity falls
            // inside ±0.01, so releasing input never leaves a partial step that fires later.
            PreviousState.fX += cVelocity.X;
            PreviousState.fY += cVelocity.Y;
            if (cVelocity.X < 0.01f && cVelocity.X > -0.01f)
                PreviousState.fX = 0f;
            if (cVelocity.Y < 0.01f && cVelocity.Y > -0.01f)
                PreviousState.fY = 0f;
            Left = false;
            Right = false;
            Up = false;
            Down = false;
            // Drain whole steps; the flag goes true once however many steps are drained. Example
            // with CursorSpeed 0.2, holding Right: frame 1 sets velocity 1 and fX 1, giving Right
            // and fX 0. Later frames add 0.2, so Right repeats about every fifth frame, float
            // rounding aside. A total of 2.3 gives one Right and keeps 0.3.
            while (PreviousState.fX >= 1f)
            {
                Right = true;
                --PreviousState.fX;
            }
            while (PreviousState.fX <= -1f)
            {
                Left = true;
                ++PreviousState.fX;
            }
            while (PreviousState.fY <= -1f)
            {
                Up = true;
                ++PreviousState.fY;
            }
            while (PreviousState.fY >= 1f)
            {
                Down = true;
                --PreviousState.fY;
            }
            // Held flags come from the sign of this frame's velocity with a 0.01 dead band. They
            // choose the first-press branch on the next frame.
            PreviousState.Left = cVelocity.X < -0.01f;
            PreviousState.Right = cVelocity.X > 0.01f;
            PreviousState.Up = cVelocity.Y < -0.01f;
            PreviousState.Down = cVelocity.Y > 0.01f;
        }

        // Horrendously Ugly I know, but panicky at the time
        public struct PadState
        {
            /// <summary>
            /// Button fields hold last frame's held state, for the edge tests in CheckButtons and
            /// CheckExtraButtons.
            /// </summary>
            public bool A;
            public bool B;
            public bool X;
            public bool Y;
            public bool Start;
            public bool Back;
            public bool LB;
            public bool RB;
            /// <summary>
            /// Direction fields record whether each direction moved last frame, and are read by the
            /// first-press test in CheckDirections.
            /// </summary>
            public bool Left;
            public bool Right;
            public bool Up;
            public bool Down;
            /// <summary>
            /// fX and fY carry fractional steps between frames. After CheckDirections drains them
            /// they lie strictly between -1 and 1.
            /// </summary>
            public float fX;
            public float fY;
            /// <summary>
            /// Fraction of a step added per held frame at full tilt or on the D-pad.
            /// </summary>
            public float CursorSpeed;

            /// <summary>
            /// Buttons start as held, so a button still down at reset does not fire until it is
            /// released. Directions and accumulators start clear.
            /// </summary>
            public void Reset()
            {
                A = true;
                B = true;
                X = true;
                Y = true;
                Start = true;
                Back = true;
                LB = true;
                RB = true;
                Left = false;
                Right = false;
                Up = false;
                Down = false;
                fX = 0.0f;
                fY = 0.0f;
                CursorSpeed = 0.2f;
            }

        }

        /// <summary>
        /// Each cell stores one power bit per player at bit position player. For player 2 the test
        /// masks 4.
        /// </summary>
        public static bool IsPowered(Logic logic, int x, int y, int player)
        {
            return ((logic.PowerGrid[x, y] & (1 << player)) != 0); // Returns true if nonzero
        }
        /// <summary>
        /// Same bit test on a grid copy; x and y must be inside the grid.
        /// </summary>
        public static bool IsPowered(int[,] powerGrid, int x, int y, int player)
        {
            return ((powerGrid[x, y] & (1 << player)) != 0); // Returns true if nonzero
        }


        /// <summary>
        /// Piece cells are offsets from (x,y). Every one must land inside the grid on an EMPTY or
        /// HIGHLIGHT_OFFSET cell. Example: offsets (0,0) and (1,0) at x = GridWidth-1 fail on the
        /// second cell.
        /// </summary>
        public static bool CanPlacePiece(Logic logic,
                                         int x, int y,
                                         int[] pieceX, int[] pieceY)
        {
            for (int i = 0; i < pieceX.Length; ++i)
            {
                if (x + pieceX[i] < 0 || x + pieceX[i] >= logic.GridWidth || y + pieceY[i] < 0 || y + pieceY[i] >= logic.GridHeight)
                    return false;
                else if (logic.Grid[x + pieceX[i], y + pieceY[i]] != Logic.EGridState.EMPTY
                    && logic.Grid[x + pieceX[i], y + pieceY[i]] != Logic.EGridState.HIGHLIGHT_OFFSET)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same test on an int grid copy, with bounds taken from its dimensions. It compares with 0
        /// where the Logic overload compares with EMPTY.
        /// </summary>
        public static bool CanPlacePiece(int[,] stateGrid, int x, int y, int[] pieceX, int[] pieceY)
        {
            for (int i = 0; i < pieceX.Length; ++i)
            {
                if (x + pieceX[i] < 0 || x + pieceX[i] >= stateGrid.GetLength(0) || y + pieceY[i] < 0 || y + pieceY[i] >= stateGrid.GetLength(1) )
                    return false;
                else if (stateGrid[x + pieceX[i], y + pieceY[i]] != 0 && stateGrid[x + pieceX[i], y + pieceY[i]] != (int)Logic.EGridState.HIGHLIGHT_OFFSET)
                    return false;
            }
            return true;
        }

        //Check if you'll power yourself
        public static bool WillPower(int[,] powerGrid, int x, int y, int[] pieceX, int[] pieceY, int player)
        {
            // For each piece cell, check its four neighbours for the player's power bit, returning
            // true on the first hit. Each clause bounds-checks the cell and makes room for that
            // neighbour; for example, the left test needs cell x > 0 so that x-1 stays in range.
            for (int i = 0; i < pieceX.Length; ++i)
            {
                if (x + pieceX[i] > 0 && y + pieceY[i] >= 0 && x + pieceX[i] < powerGrid.GetLength(0) && y + pieceY[i] < powerGrid.GetLength(1) &&
                    IsPowered(powerGrid, x + pieceX[i] - 1, y + pieceY[i], player))
                    return true;
                if (x + pieceX[i] >= 0 && y + pieceY[i] >= 0 && x + pieceX[i] < powerGrid.GetLength(0) - 1 && y + pieceY[i] < powerGrid.GetLength(1) &&
                    IsPowered(powerGrid, x + pieceX[i] + 1, y + pieceY[i], player))
                    return true;
                if (x + pieceX[i] >= 0 && y + pieceY[i] > 0 && x + pieceX[i] < powerGrid.GetLength(0) && y + pieceY[i] < powerGrid.GetLength(1) &&
                    IsPowered(powerGrid, x + pieceX[i], y + pieceY[i] - 1, player))
                    return true;
                if (x + pieceX[i] >= 0 && y + pieceY[i] >= 0 && x + pieceX[i] < powerGrid.GetLength(0) && y + pieceY[i] < powerGrid.GetLength(1) - 1
                    && IsPowered(powerGrid, x + pieceX[i], y + pieceY[i] + 1, player))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Overload for callers that don't need the super-node count; it is counted into a local
        /// and thrown away.
        /// </summary>
        public static bool PlacePiece(Logic logic,
                                      ref int[,] powerGrid, ref int[,] stateGrid,
                                      int x, int y,
                                      int[] pieceX, int[] pieceY,
                                      int player, ref int score)
        {
            int superNodeCount = 0;
            return PlacePiece(logic, ref powerGrid, ref stateGrid, x, y, pieceX, pieceY, player, ref score, ref superNodeCount);
        }


        /// <summary>
        /// Writes the piece only if every target cell is 0, then reruns power for this player from
        /// every core. score is reset and ends as the lit nodes reached. superNodeCount is not
        /// reset, so it adds to the caller's value. The power pass runs even when placement is
        /// refused, and every offset cell must be inside the grid since nothing checks bounds here.
        /// </summary>
        public static bool PlacePiece(Logic logic,
                                      ref int[,] powerGrid, ref int[,] stateGrid,
                                      int x, int y,
                                      int[] pieceX, int[] pieceY,
                                      int player, ref int score, ref int superNodeCount)
        {
            bool IsSuccessful = true;
            score = 0;
            for (int i = 0; i < pieceX.Length; ++i)
                if (stateGrid[x + pieceX[i], y + pieceY[i]] != 0)
                    IsSuccessful = false; // Actually protected by caller's list of placeable pieces, but let's be safe!
            if (IsSuccessful) // Now possible to refuse to overwrite nodes
                for (int i = 0; i < pieceX.Length; ++i)
                    stateGrid[x + pieceX[i], y + pieceY[i]] = player;

            // One visited grid is shared by all cores in this pass, so neighbours already reached
            // from one core are not entered again from another.
            bool[,] visited = new bool[logic.GridWidth, logic.GridHeight];
            for (int i = 0; i < logic.GridWidth; ++i)
                for (int j = 0; j < logic.GridHeight; ++j)
                    visited[i, j] = false;

            // Iterate through all the cores and recursively power from player at each core location; this should cover all cells within each simply-connected-group
            for (int i = 0; i < logic.CoreCount; ++i)
                RecursePower(logic, ref powerGrid, ref stateGrid, ref visited,
                             logic.CoreCenterX[i], logic.CoreCenterY[i],
                             player, ref score, ref superNodeCount);

            return IsSuccessful;
        }


        /// <summary>
        /// Places a dim node at (x,y) unless a node is already there, then recomputes power and
        /// score for every player. Players are 1-based in the grid (player + 1) but 0-based in
        /// scores and superNodeCounts, which need NumPlayers entries.
        /// </summary>
        public static bool PlaceNode(Logic logic,
                                     ref int[,] powerGrid, ref int[,] stateGrid,
                                     int x, int y,
                                     ref int[] scores, ref int[] superNodeCounts)
        {
            if (stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT)
                return false;

            stateGrid[x, y] = (int)Logic.EGridState.NODE_DIM;

            // One visited grid is reused and cleared per player, so each player's flood sees the
            // whole board.
            bool[,] visited = new bool[logic.GridWidth, logic.GridHeight];

            for (int player = 0; player < logic.NumPlayers; ++player)
            {
                for (int i = 0; i < logic.GridWidth; ++i)
                    for (int j = 0; j < logic.GridHeight; ++j)
                        visited[i, j] = false;

                // Iterate through all the cores and recursively power from player at each core location; this should cover all cells within each simply-connected-group
                int score = 0;
                // Score and super-node count restart for each player.
                int superNodeCount = 0;
                for (int i = 0; i < logic.CoreCount; ++i)
                {
                    RecursePower(logic, ref powerGrid, ref stateGrid, ref visited,
                                 logic.CoreCenterX[i], logic.CoreCenterY[i],
                                 player + 1, ref score, ref superNodeCount);
                    // These are written after each core, so the final value is the total over all
                    // cores. With no cores, the arrays keep their old values.
                    scores[player] = score;
                    superNodeCounts[player] = superNodeCount;
                }
            }
            return true;
        }

        /// <summary>
        /// Depth-first flood for one player from (x,y), through that player's cells (plain or
        /// already shifted by PowerOffset) and through nodes. An entered cell holding the player's
        /// plain value or NODE_DIM is shifted by PowerOffset and gets the player's power bit.
        /// NODE_LIT cells get the bit without a state change and add one to score. Super nodes next
        /// to the flood are counted and set to 0 but not entered. Recursion depth grows with group
        /// size.
        /// </summary>
        private static void RecursePower(Logic logic,
                                         ref int[,] powerGrid, ref int[,] stateGrid, ref bool[,] visited,
                                         int x, int y, int player, ref int score, ref int superNodeCount)
        {
            if (stateGrid[x, y] == player || stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM)
            {
                stateGrid[x, y] += logic.PowerOffset;
                powerGrid[x, y] |= (1 << player);
            }
            // This reads the cell after the possible shift above, so the two checks must stay in
            // this order.
            if (stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT)
                powerGrid[x, y] |= (1 << player); // DO NOT ALTER STATEGRID!
            if (stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT)
                ++score;
            // Marks the entry cell, which matters for core centres that the caller enters
            // directly.
            visited[x, y] = true;

            // Neighbours are marked visited before being tested, so a cell that fails the test is
            // not retested from another side in this pass. The same pattern repeats for right, up
            // and down.
            if (x > 0 && !visited[x - 1, y])
            {
                visited[x - 1, y] = true;
                if (stateGrid[x - 1, y] == player || stateGrid[x - 1, y] == player + logic.PowerOffset ||
                    stateGrid[x - 1, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x - 1, y] == (int)Logic.EGridState.NODE_LIT)
                    RecursePower(logic, ref powerGrid, ref stateGrid, ref visited, x - 1, y, player, ref score, ref superNodeCount);
                else if (stateGrid[x - 1, y] == (int)Logic.EGridState.SUPER_NODE)
                {
                    // A super node is consumed on first touch: counted once, then set to 0 so
                    // later checks no longer match it.
                    ++superNodeCount;
                    stateGrid[x - 1, y] = 0;
                }
            }
            if (x < logic.GridWidth - 1 && !visited[x + 1, y])
            {
                visited[x + 1, y] = true;
                if (stateGrid[x + 1, y] == player || stateGrid[x + 1, y] == player + logic.PowerOffset ||
                    stateGrid[x + 1, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x + 1, y] == (int)Logic.EGridState.NODE_LIT)
                    RecursePower(logic, ref powerGrid, ref stateGrid, ref visited, x + 1, y, player, ref score, ref superNodeCount);
                else if (stateGrid[x + 1, y] == (int)Logic.EGridState.SUPER_NODE)
                {
                    ++superNodeCount;
                    stateGrid[x + 1, y] = 0;
                }
            }
            if (y > 0 && !visited[x, y - 1])
            {
                visited[x, y - 1] = true;
                if (stateGrid[x, y - 1] == player || stateGrid[x, y - 1] == player + logic.PowerOffset ||
                    stateGrid[x, y - 1] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y - 1] == (int)Logic.EGridState.NODE_LIT)
                    RecursePower(logic, ref powerGrid, ref stateGrid, ref visited, x, y - 1, player, ref score, ref superNodeCount);
                else if (stateGrid[x, y - 1] == (int)Logic.EGridState.SUPER_NODE)
                {
                    ++superNodeCount;
                    stateGrid[x, y - 1] = 0;
                }
            }
            if (y < logic.GridHeight - 1 && !visited[x, y + 1])
            {
                visited[x, y + 1] = true;
                if (stateGrid[x, y + 1] == player || stateGrid[x, y + 1] == player + logic.PowerOffset ||
                    stateGrid[x, y + 1] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y + 1] == (int)Logic.EGridState.NODE_LIT)
                    RecursePower(logic, ref powerGrid, ref stateGrid, ref visited, x, y + 1, player, ref score, ref superNodeCount);
                else if (stateGrid[x, y + 1] == (int)Logic.EGridState.SUPER_NODE)
                {
                    ++superNodeCount;
                    stateGrid[x, y + 1] = 0;
                }
            }

        }


        /// <summary>
        /// Maps each offset (x,y) to (y,-x) when cCW, or to (-y,x) otherwise, turning the piece
        /// about its (0,0) cell in place. Example: (1,0) becomes (0,-1) for cCW and (0,1)
        /// otherwise; four calls in one direction return to the start.
        /// </summary>
        public static void RotatePiece(bool cCW, ref int[] pieceX, ref int[] pieceY)
        {
            int flip = cCW ? 1 : -1; // 1 when counter-clockwise, -1 otherwise
            for (int i = 0; i < pieceX.Length; ++i)
            {
                // buffer keeps the old x, because pieceX[i] is overwritten before pieceY[i] needs
                // it.
                int buffer = pieceX[i];
                pieceX[i] = pieceY[i] * flip;  // Flip if necessary
                pieceY[i] = -buffer * flip;
            }
        }
        /// <summary>
        /// Returns 2 when every pair of distinct cells are negatives of each other, otherwise 4.
        /// Cells (1,0) and (-1,0) give 2. A one-cell piece has no pairs and also gives 2. Three
        /// cells in a row give 4, since (-1,0) and (0,0) are not negatives.
        /// </summary>
        public static int GetNumRotations(int[] pieceX, int[] pieceY)
        {

            bool symmetrical = true;
            for (int i = 0; i < pieceX.Length; ++i)
            {
                for (int j = 0; j < pieceX.Length; ++j)
                {
                    if (i != j)
                    {
                        if (pieceX[i] != -pieceX[j] || pieceY[i] != -pieceY[j])
                        {
                            symmetrical = false;
                            // One failing pair settles it: this break leaves the inner loop, and
                            // the check below leaves the outer one.
                            break;
                        }
                    }
                }
                if (!symmetrical)
                    break;
            }
            return symmetrical ? 2 : 4;
        }

        /// <summary>
        /// Replaces the caller's arrays with new copies of the current piece, so changing the copy
        /// leaves Logic's piece alone. The loop length comes from CurPieceX, so CurPieceY must be
        /// at least as long.
        /// </summary>
        public static void GetPieceCopy(Logic logic, ref int[] pieceX, ref int[] pieceY)
        {
            pieceX = new int[logic.CurPieceX.Length];
            pieceY = new int[logic.CurPieceY.Length];
            for (int i = 0; i < logic.CurPieceX.Length; ++i)
            {
                pieceX[i] = logic.CurPieceX[i];
                pieceY[i] = logic.CurPieceY[i];
            }
        }
        /// <summary>
        /// Allocates new grids and copies Logic's power and state into them, casting each
        /// EGridState to int, so writes to the copies don't reach Logic.
        /// </summary>
        public static void GetGridCopies(Logic logic, ref int[,] powerGrid, ref int[,] stateGrid)
        {
            powerGrid = new int[logic.GridWidth, logic.GridHeight];
            stateGrid = new int[logic.GridWidth, logic.GridHeight];
            for (int i = 0; i < logic.GridWidth; ++i)
            {
                for (int j = 0; j < logic.GridHeight; ++j)
                {
                    powerGrid[i, j] = logic.PowerGrid[i, j];
                    stateGrid[i, j] = (int)logic.Grid[i, j];
                }
            }
        }
        /// <summary>
        /// Same copy into existing arrays without allocating. Both arrays must be at least
        /// GridWidth by GridHeight.
        /// </summary>
        public static void CopyGrid(Logic logic, ref int[,] powerGrid, ref int[,] stateGrid)
        {
            for (int i = 0; i < logic.GridWidth; ++i)
            {
                for (int j = 0; j < logic.GridHeight; ++j)
                {
                    powerGrid[i, j] = logic.PowerGrid[i, j];
                    stateGrid[i, j] = (int)logic.Grid[i, j];
                }
            }
        }

        /// <summary>
        /// Dim and lit nodes both count.
        /// </summary>
        public static bool IsNode(int[,] stateGrid, int x, int y)
        {
            return stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT;
        }

        /// <summary>
        /// player is 1-based. A state at or above HIGHLIGHT_OFFSET has the offset removed first, so
        /// highlighted cells match too. The player's values are PLAYER1_DIM or PLAYER1_LIT plus
        /// player - 1.
        /// </summary>
        public static bool IsThisPlayerPiece(int[,] stateGrid, int x, int y, int player)
        {
            int state = stateGrid[x, y];
            if (state >= (int)Logic.EGridState.HIGHLIGHT_OFFSET)
                state -= (int)Logic.EGridState.HIGHLIGHT_OFFSET;
            return state == (int)Logic.EGridState.PLAYER1_DIM + player - 1 ||
                   state == (int)Logic.EGridState.PLAYER1_LIT + player - 1;
        }

        /// <summary>
        /// Same highlight stripping, then a range test across both the dim and the lit player
        /// blocks.
        /// </summary>
        public static bool IsAnyPlayerPiece(int[,] stateGrid, int x, int y)
        {
            int state = stateGrid[x, y];
            if (state >= (int)Logic.EGridState.HIGHLIGHT_OFFSET)
                state -= (int)Logic.EGridState.HIGHLIGHT_OFFSET;
            return (state >= (int)Logic.EGridState.PLAYER1_DIM && state <= (int)Logic.EGridState.PLAYER4_DIM) || // has to be all pieces
                   (state >= (int)Logic.EGridState.PLAYER1_LIT && state <= (int)Logic.EGridState.PLAYER4_LIT);
        }

        /// <summary>
        /// True for a piece of any player other than the given one, and false for a cell that holds
        /// no player's piece.
        /// </summary>
        public static bool IsOtherPlayerPiece(int[,] stateGrid, int x, int y, int player)
        {
            return IsAnyPlayerPiece(stateGrid, x, y) && !IsThisPlayerPiece(stateGrid, x, y, player);
        }

        public static bool AreThereScoringMoves(int[,] powerGrid, int[,] stateGrid, int player)
        {
            return true;
        }
        /// <summary>
        /// Players are 1-based here. Returns at the first player with a scoring move, and false
        /// when none has one or NumPlayers is 0.
        /// </summary>
        public static bool AreThereAnyScoringMoves(Logic logic, int[,] powerGrid, int[,] stateGrid)
        {
            for (int player = 1; player <= logic.NumPlayers; ++player)
                if (AreThereScoringMoves(powerGrid, stateGrid, player))
                    return true;
            return false;
        }
    }
}
