using System.Collections.Generic;
using System.Linq;

namespace Connexus
{
    /// <summary>
    /// Computer player: scores placements reachable from the cores, breaks score ties by how close
    /// its power is to the nodes, then plays one rotation per Decide call and places the piece on
    /// the last call.
    /// </summary>
    class RenlevanAI : ConnexusPlayer
    {
        /// <summary>
        /// Flood-fill depth limit for the proximity search; cells farther than this keep the 1000
        /// value they start with.
        /// </summary>
        private int MaxSearchDistance = 15;
        /// <summary>
        /// Candidate cells span SearchRadius cells before and SearchRadius-1 after each visited
        /// cell, so a 6 by 6 block for 3.
        /// </summary>
        private int SearchRadius = 3;

        private List<Result> ResultList;
        private Result BestResult;
        /// <summary>
        /// Counter-clockwise steps still to play; it counts down to 0 one call at a time.
        /// </summary>
        private int CurrentRotation;
        private bool Rotating = false;

        public override bool IsThreaded()
        {
            return true;
        }

        /// <summary>
        /// A single move is spread over several calls: the first call searches and sets Rotating,
        /// each later call sends one rotation, and the last one places the piece or passes.
        /// </summary>
        public override void Decide(Logic logic, ref int cursorX, ref int cursorY, out bool place, out bool rotateCW, out bool rotateCCW, out bool pass)
        {
            // Default values
            place = false; rotateCW = false; rotateCCW = false; pass = false;

            // If we're in the middle of rotating or picking a move to make
            if (CurrentRotation != 0 && Rotating)
            {
                // Searching counts rotations with RotatePiece(true, ...), the same
                // counter-clockwise turn that this flag makes.
                rotateCCW = true;
                CurrentRotation--;
                return;
            //We're already done rotating we're just supposed to place the piece now
            }
            else if (Rotating)
            {
                //Place the piece where we wanted to
                if (Utilities.CanPlacePiece(logic, BestResult.x, BestResult.y, logic.CurPieceX, logic.CurPieceY))
                {
                    cursorX = BestResult.x;
                    cursorY = BestResult.y;
                    place = true;
                }
                else
                    pass = true;

                Rotating = false;
                return;
            }


            // A new list each turn, so results from the last search never carry over.
            ResultList = new List<Result>();

            //Get copies of the grids
            int[,] powerGrid = null, stateGrid = null;
            GetGridCopies(logic, ref powerGrid, ref stateGrid);

            // Run the search algorithm to determine its BEST possible placement.
            // Done by getting a copy of the 'potential powered squares' array
            // which tells where pieces of OUR color can be placed even if they
            // are not connected.
            bool[,] radiusVisited = new bool[logic.GridWidth,logic.GridHeight];
            bool[,] powerVisited = new bool[logic.GridWidth, logic.GridHeight];
            for (int x = 0; x < logic.GridWidth; x++)
            {
                for (int y = 0; y < logic.GridHeight; y++)
                {
                    radiusVisited[x,y] = false;
                    powerVisited[x,y] = false;
                }
            }

            // We need to copy the grid so our functions
            // dont overwrite the actual grid.
            int[] tempPieceXCopy = null, tempPieceYCopy = null;
            Utilities.GetPieceCopy(logic, ref tempPieceXCopy, ref tempPieceYCopy);

            //Get ALL Cores
            for (int core = 0; core < logic.CoreCount; core++)
            {
                // Each core starts a flood over cells this player owns or powers and over nodes.
                // Shared visited arrays make overlapping cores scan each cell only once.
                TestPossiblePlacements(logic, logic.CoreCenterX[core], logic.CoreCenterY[core],
                    powerGrid, stateGrid, ref radiusVisited, ref powerVisited, tempPieceXCopy, tempPieceYCopy);
            }

            // Find the SIMPLE best move.
            BestResult.x = 0; BestResult.y = 0; BestResult.score = 0; BestResult.numRotations = 0;
            // Starting score 0 with >= lets any candidate replace the default, and ties go to the
            // later entry in the list.
            BestResult.totalProximity = 25000; //ASSUMED INFINITY!!!!!!!
            foreach (Result result in ResultList)
            {
                if (result.score >= BestResult.score)
                    BestResult = result;
            }

            // Now, go back and check for scores that tie our best score.
            // Take the one that is not closest to getting powered and is the 'smartest'.
            for (int loop = 0; loop < ResultList.Count; loop++)
            {
                Result testResult = ResultList[loop];

                
                //OK the score is TIED now see which is better
                if (testResult.score == BestResult.score)
                {
                    //Get copies of the grids to mess with freely
                    int[,] myPowerGrid = null, myStateGrid = null;
                    int[] myPieceX = null, myPieceY = null;
                    
                    // Refresh
                    GetGridCopies(logic, ref myPowerGrid, ref myStateGrid);
                    Utilities.GetPieceCopy(logic, ref myPieceX, ref myPieceY);

                    // Counter-clockwise turns replay the orientation recorded for this result
                    // during the search.
                    for (int rot = 0; rot < testResult.numRotations; rot++)
                    {
                        Utilities.RotatePiece(true, ref myPieceX, ref myPieceY);
                    }
                    Utilities.PlacePiece(logic, ref myPowerGrid, ref myStateGrid, testResult.x, testResult.y,
                        myPieceX, myPieceY, PlayerSlot, ref testResult.score);

                    testResult.totalProximity = CalculateTotalProximity(logic, myPowerGrid, myStateGrid);
                    // Strict < keeps the first tied result with the lowest proximity, starting
                    // from the one chosen above.
                    if (testResult.totalProximity < BestResult.totalProximity)
                    {
                        BestResult = testResult;
                    }
                }
            }

            // Lastly, we want to place the piece anywhere that doesn't give us more points
            // but moves us closer to powering other nodes. This doesn't apply to us unless
            // our best play doesn't give us a score.
            //In other words, we WANT to place a piece even if we get no score if it will
            //get us closer to powering a node
            int[,] origPowerGrid = null, origStateGrid = null;
            GetGridCopies(logic, ref origPowerGrid, ref origStateGrid);
            // Baseline proximity before the move, used to decide whether the best move improves
            // anything.
            int initProximity = CalculateTotalProximity(logic, logic.PowerGrid, origStateGrid);

            //Pass if we cannot make a move that gets us points
            //or sets us up for them later.
            bool somePotentialGain = false;
            // A move counts as worth it when its score differs from the current score plus
            // CoreSize, or when it brings the nodes closer than they are now.
            if (logic.GetScore(PlayerSlot) + logic.CoreSize != BestResult.score
                || initProximity > BestResult.totalProximity)
            {
                somePotentialGain = true;
            }

            //We CANNOT do a good move right now.
            if (!somePotentialGain)
            {
                pass = true;
            }
            else
            {
                CurrentRotation = BestResult.numRotations;
                Rotating = true;
            }

            //Don't need to rotate!!!!
            if (CurrentRotation == 0 && Rotating)
            {
                //Place the piece where we wanted to
                if (Utilities.CanPlacePiece(stateGrid, BestResult.x, BestResult.y, logic.CurPieceX, logic.CurPieceY))
                {
                    cursorX = BestResult.x;
                    cursorY = BestResult.y;
                    place = true;
                }
                else
                    pass = true;

                Rotating = false;
            }
        }

        /// <summary>
        /// Depth-first flood from (x, y) over this player's pieces, powered or not, and over nodes,
        /// testing placements around every cell reached. Deep recursion on large connected areas
        /// can overflow the stack.
        /// </summary>
        private void TestPossiblePlacements(Logic logic, int x, int y,
            int[,] powerGrid, int[,] stateGrid, ref bool[,] radiusVisited, ref bool[,] powerVisited,
            int[] pieceX, int[] pieceY)
        {
            TestPossiblePlacement(logic, x, y, powerGrid, stateGrid, ref radiusVisited, pieceX, pieceY);

            //Recursive calls
            powerVisited[x, y] = true;
            //Our junk
            if (x > 0 && !powerVisited[x - 1, y])
            {
                // The cell is marked even when it cannot be entered, so it is never checked again.
                powerVisited[x - 1, y] = true;
                if (stateGrid[x - 1, y] == PlayerSlot || stateGrid[x - 1, y] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x - 1, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x - 1, y] == (int)Logic.EGridState.NODE_LIT)
                {
                    TestPossiblePlacements(logic, x - 1, y, powerGrid, stateGrid, ref radiusVisited, ref powerVisited, pieceX, pieceY);
                }
            }
            if (x < logic.GridWidth - 1 && !powerVisited[x + 1, y])
            {
                powerVisited[x + 1, y] = true;
                if (stateGrid[x + 1, y] == PlayerSlot || stateGrid[x + 1, y] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x + 1, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x + 1, y] == (int)Logic.EGridState.NODE_LIT)
                {
                    TestPossiblePlacements(logic, x + 1, y, powerGrid, stateGrid, ref radiusVisited, ref powerVisited, pieceX, pieceY);
                }
            }
            if (y > 0 && !powerVisited[x, y - 1])
            {
                powerVisited[x, y - 1] = true;
                if (stateGrid[x, y - 1] == PlayerSlot || stateGrid[x, y - 1] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x, y - 1] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y - 1] == (int)Logic.EGridState.NODE_LIT)
                {
                    TestPossiblePlacements(logic, x, y - 1, powerGrid, stateGrid, ref radiusVisited, ref powerVisited, pieceX, pieceY);
                }
            }
            if (y < logic.GridHeight - 1 && !powerVisited[x, y + 1])
            {
                powerVisited[x, y + 1] = true;
                if (stateGrid[x, y + 1] == PlayerSlot || stateGrid[x, y + 1] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x, y + 1] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y + 1] == (int)Logic.EGridState.NODE_LIT)
                {
                    TestPossiblePlacements(logic, x, y + 1, powerGrid, stateGrid, ref radiusVisited, ref powerVisited, pieceX, pieceY);
                }
            }
        }

        /// <summary>
        /// Tries every rotation at every in-bounds cell of the window and keeps only placements
        /// that are legal and powered.
        /// </summary>
        private void TestPossiblePlacement(Logic logic, int x, int y, int[,] powerGrid, int[,] stateGrid,
            ref bool[,] visited, int[] pieceX, int[] pieceY)
        {
            //Lets check all (N - 1)(N - 1) surrounding spaces too
            //Using N currently. Seems to work best that way.
            for (int curX = x - SearchRadius; curX < x + SearchRadius; curX++)
            {
                for (int curY = y - SearchRadius; curY < y + SearchRadius; curY++)
                {
                    if (curX >= 0 && curX < powerGrid.GetLength(0) && curY >= 0 && curY < powerGrid.GetLength(1))
                    {
                        // Marked but never read; this flag does not stop cells from being tested
                        // again.
                        visited[curX, curY] = true;

                        // The piece array is rotated in place, and one full cycle of two or four
                        // turns brings it back to where it started, so later cells begin from the
                        // same orientation.
                        for (int numRot = 0; numRot < GetNumRotations(pieceX, pieceY); numRot++)
                        {
                            //Only consider this a valid play if this will power the core!
                            if (Utilities.CanPlacePiece(stateGrid, curX, curY, pieceX, pieceY) &&
                                Utilities.WillPower(powerGrid, curX, curY, pieceX, pieceY, PlayerSlot))
                            {
                                //Get copies of the grids to mess with freely
                                int[,] myPowerGrid = null, myStateGrid = null;
                                GetGridCopies(logic, ref myPowerGrid, ref myStateGrid);

                                //Show the state of the grid WHILE being affected
                                //Place where cursor is and add points
                                Result result;
                                result.x = curX; result.y = curY; result.score = 0; result.numRotations = numRot;
                                // Proximity is only computed for tied results, so the rest keep
                                // this marker.
                                result.totalProximity = 25000; // ASSUMED INFINITY
                                // The placement runs on new copies, so the real grids are
                                // untouched; only the score it produces is kept.
                                Utilities.PlacePiece(logic, ref myPowerGrid, ref myStateGrid, curX, curY, pieceX, pieceY, PlayerSlot, ref result.score);

                                //Link to array to check later
                                ResultList.Add(result);
                            }                            

                            Utilities.RotatePiece(true, ref pieceX, ref pieceY); //Rotate after testing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks how many times we can rotate the piece FIRST.
        /// </summary>
        int GetNumRotations(int[] pieceX, int[] pieceY)
        {
            bool siameseTwins = true;
            for (int i = 0; i < pieceX.Length; i++)
            {
                for (int j = 0; j < pieceX.Length; j++)
                {
                    if (i != j)
                    {
                        // Every pair i,j is compared, so pieces with three or more cells rarely
                        // count as symmetric.
                        if (pieceX[i] != -pieceX[j] || pieceY[i] != -pieceY[j])
                        {
                            siameseTwins = false;
                            break;
                        }
                    }
                }
                if (!siameseTwins)
                    break;
            }

            if (siameseTwins)
                return 2;
            else
                return 4;
        }

        /// <summary>
        /// Sets the two Grid variables passed in to copies of the power and state grids respectively.
        /// </summary>
        private void GetGridCopies(Logic logic, ref int[,] powerGrid, ref int[,] stateGrid)
        {
            // New arrays are allocated on every call; none of the caller's arrays are reused.
            powerGrid = new int[logic.GridWidth, logic.GridHeight];
            stateGrid = new int[logic.GridWidth, logic.GridHeight];
            for (int x = 0; x < logic.GridWidth; x++)
            {
                for (int y = 0; y < logic.GridHeight; y++)
                {
                    //Show the state of the grid WHILE being affected
                    powerGrid[x, y] = logic.PowerGrid[x, y];
                    stateGrid[x, y] = (int)logic.Grid[x, y];
                }
            }
        }


        /// <summary>
        /// Find best placement by evaluating the total distance from every empty space or core
        /// to the nearest pre-existing node.  This causes the Renlevan to "fill out" rather
        /// than connect scattered groups of empty spaces with a few pieces.
        /// One possible problem (or feature?) is that the Renlevan will tend to prefer
        /// singly-connected nodes over groups of nodes which touch only in corners.
        /// </summary>
        /// <param name="logic"></param>
        /// <param name="powerGrid"></param>
        /// <param name="stateGrid"></param>
        /// <returns></returns>
        private int CalculateTotalProximity(Logic logic, int[,] powerGrid, int[,] stateGrid)
        {
            // Sum of flood distances to every node, whoever owns it; lower means this player's
            // power is closer to the nodes.
            int totalProximity = 0;
            int[] nodesX = null, nodesY = null;
            // Nodes come from the live grid, not from the grids passed in.
            int numNodes = LocatePowerNodes(logic, ref nodesX, ref nodesY);

            int[,] proxGrid = new int[logic.GridWidth, logic.GridHeight];
            BuildProximityGrid(logic, powerGrid, stateGrid, ref proxGrid);

            for (int findex = 0; findex < numNodes; findex++)
            {
                totalProximity += proxGrid[nodesX[findex], nodesY[findex]];
            }
            return totalProximity;
        }

        private void BuildProximityGrid(Logic logic, int[,] powerGrid, int[,] stateGrid, ref int[,] distances)
        {
            // initialize all distances to 1000
            // not a real INFINITY, but unreachable for all practical purposes
            for (int ii = 0; ii < logic.GridWidth; ii++)
            {
                for (int jj = 0; jj < logic.GridHeight; jj++)
                {
                    // Cells never reached keep 1000, and each unreached node adds that much to the
                    // total.
                    distances[ii, jj] = 1000;
                }
            }
            // Find cores and seed proximity recursion
            for (int cdex = 0; cdex < logic.CoreCount; cdex++)
            {
                // Every core seeds a flood at distance 0; cells reached from more than one core
                // keep the smallest distance.
                BuildProximityRecursive(logic.CoreCenterX[cdex], logic.CoreCenterY[cdex],
                    logic, powerGrid, stateGrid, ref distances, 0);
            }
        }

        /// <summary>
        /// recursive proximity algorithm - for each square,
        /// find closest node by growing outward.
        /// watch out for poaching other players' pieces
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="logic"></param>
        /// <param name="powerGrid"></param>
        /// <param name="stateGrid"></param>
        /// <param name="distances"></param>
        private void BuildProximityRecursive(int x, int y, Logic logic,
            int[,] powerGrid, int[,] stateGrid, ref int[,] distances, int currentDistance)
        {
            // the logic class asserts that distance is zero for our powered pieces
            if (Utilities.IsPowered(powerGrid, x, y, PlayerSlot))
            {
                // Each powered cell of this player restarts the count at 0, so distances are
                // measured from the nearest powered cell.
                currentDistance = 0;
            }

            // if this is the shortest-yet distance (nodes should start with INF)
            if (currentDistance < distances[x, y])
            {
                distances[x, y] = currentDistance;
            }

            // Obviously, not every square is a piece. So this allows us to continue
            // growing from those empty spaces and we ignore them. Simple enough.
            if (currentDistance >= MaxSearchDistance)
                return;

            // recursive calls
            // don't grow over other players' nodes - but their own nodes (from powered check)
            // and core (like nodes) are effectively stepping stones too.
            if (x > 0)
            {
                // Spreads only to a neighbor whose stored distance is larger, which keeps the
                // recursion finite. The passable test is on the current cell, so another player's
                // cell can receive a distance but never passes it on.
                if (distances[x - 1, y] > currentDistance &&
                    (stateGrid[x, y] == 0 || stateGrid[x, y] == PlayerSlot || stateGrid[x, y] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT))
                {
                    //Recursion we only care about pieces OUR COLOR
                    BuildProximityRecursive(x - 1, y, logic, powerGrid, stateGrid, ref distances, currentDistance + 1);
                }
            }
            if (y > 0)
            {
                if (distances[x, y - 1] > currentDistance &&
                    (stateGrid[x, y] == 0 || stateGrid[x, y] == PlayerSlot || stateGrid[x, y] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT))
                {
                    //Recursion we only care about pieces OUR COLOR
                    BuildProximityRecursive(x, y - 1, logic, powerGrid, stateGrid, ref distances, currentDistance + 1);
                }
            }
            if (x < logic.GridWidth - 1)
            {
                if (distances[x + 1, y] > currentDistance &&
                    (stateGrid[x, y] == 0 || stateGrid[x, y] == PlayerSlot || stateGrid[x, y] == (PlayerSlot + logic.PowerOffset) ||
                    stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT))
                {
                    //Recursion we only care about pieces OUR COLOR
                    BuildProximityRecursive(x + 1, y, logic, powerGrid, stateGrid, ref distances, currentDistance + 1);
                }
            }
            if (y < logic.GridHeight - 1)
            {
                if (distances[x, y + 1] > currentDistance &&
                     (stateGrid[x, y] == 0 || stateGrid[x, y] == PlayerSlot || stateGrid[x, y] == (PlayerSlot + logic.PowerOffset) ||
                     stateGrid[x, y] == (int)Logic.EGridState.NODE_DIM || stateGrid[x, y] == (int)Logic.EGridState.NODE_LIT))
                {
                    //Recursion we only care about pieces OUR COLOR
                    BuildProximityRecursive(x, y + 1, logic, powerGrid, stateGrid, ref distances, currentDistance + 1);
                }
            }
        }

        // get the nodes associated with this player
        private int LocatePowerNodes(Logic logic, ref int[] nodesX, ref int[] nodesY)
        {
            // Two passes: the first counts the nodes to size the arrays, the second fills them.
            int numNodeSquares = 0;
            for (int curX = 0; curX < logic.GridWidth; curX++)
            {
                for (int curY = 0; curY < logic.GridHeight; curY++)
                {
                    // NOTE: current grid will have offset colors for being powered
                    // LIT node will only occur during scoring
                    // but either should count as a node that we would try to link to
                    if (logic.Grid[curX, curY] == Logic.EGridState.NODE_DIM ||
                        logic.Grid[curX, curY] == Logic.EGridState.NODE_LIT)
                    {
                        numNodeSquares++;
                    }
                }
            }

            nodesX = new int[numNodeSquares];
            nodesY = new int[numNodeSquares];

            numNodeSquares = 0;
            for (int curX = 0; curX < logic.GridWidth; curX++)
            {
                for (int curY = 0; curY < logic.GridHeight; curY++)
                {
                    if (logic.Grid[curX, curY] == Logic.EGridState.NODE_DIM ||
                        logic.Grid[curX, curY] == Logic.EGridState.NODE_LIT)
                    {
                        nodesX[numNodeSquares] = curX;
                        nodesY[numNodeSquares] = curY;
                        numNodeSquares++;
                    }
                }
            }
            return numNodeSquares;
        }

        /// <summary>
        /// A value type: changing a copy taken from ResultList does not change the entry in the
        /// list.
        /// </summary>
        struct Result
        {
            public int x, y;
            public int totalProximity;
            public int score;
            public int numRotations;
        }
    }
}
