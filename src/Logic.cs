/*
 * Runs the rules of a turn-based grid game through one shared Logic instance that holds the board
 * (Grid), a per-cell bitmask of which players' power reached it (PowerGrid), the five-tile pieces,
 * scores and turn order. Load or SetParam set size, counts and core style, and Initialize must
 * supply the renderer before Reset allocates the arrays, lays out core and random nodes and powers
 * the grid. Update is then called each frame: in state 0 it takes the current player's cursor and
 * actions from PlayerManager, places a piece or super node, recomputes power and score by flood
 * fill from the core centres, and advances the turn. In state 1 it waits for a button or an
 * AI-battle round count and clears Active. The flood fills share the Visited scratch array, which
 * each pass clears first.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Resources;

namespace Connexus {
	public class Logic {
		/// <summary>
		/// Values 1–4 are each player's unpowered tiles and 7–10 the same players' powered tiles,
		/// so adding PowerOffset (6) to a player value or to NODE_DIM (5 → 11) marks it lit.
		/// HighlightCursor adds HIGHLIGHT_OFFSET on top, so a highlighted cell holds its base value
		/// plus 12.
		/// </summary>
		public enum EGridState {
			EMPTY = 0,
			PLAYER1_DIM = 1,
			PLAYER2_DIM = 2,
			PLAYER3_DIM = 3,
			PLAYER4_DIM = 4,
			NODE_DIM = 5,
			SUPER_NODE = 6,
			PLAYER1_LIT = 7,
			PLAYER2_LIT = 8,
			PLAYER3_LIT = 9,
			PLAYER4_LIT = 10,
			NODE_LIT = 11,

			HIGHLIGHT_OFFSET = 12,
		}
		/// <summary>
		/// Each player's value equals 1 &lt;&lt; player number, the same bit RecursePower ORs into
		/// PowerGrid.
		/// </summary>
		public enum EPoweredState {
			NONE = 0,
			PLAYER1 = 2,
			PLAYER2 = 4,
			PLAYER3 = 8,
			PLAYER4 = 16,
		}

		/// <summary>
		/// Each of the PieceCount shapes has PieceSize tiles, stored as (x, y) offsets from the
		/// cursor cell.
		/// </summary>
		public const int PieceCount = 5;
		public const int PieceSize = 5;
		private static Logic Self = null;

		// Variables
		private int Width = 21;
		private int Height = 21;
		private float TimeOutTime = 1.5f;
		private int PlayerCount = 2;
		/// <summary>
		/// -1 until the first Update after Reset records the round start, 0 while play runs, 1
		/// after the game is over.
		/// </summary>
		private int State = -1;
		/// <summary>
		/// 1 selects two five-node cores either side of the centre; any other value selects one
		/// central core.
		/// </summary>
		private int CoreStyle;
		public int SuperNodeCount = 0;
		public int NodeCount = 25;
		private float TimeLimit = 10f;
		private bool TimeLimitOn = false;
		/// <summary>
		/// Must equal the gap between the _DIM and _LIT values in EGridState, since lighting a cell
		/// is done by adding it.
		/// </summary>
		public int PowerOffset = 6;
		public int HighlightOffset = 12;
		public int Turn = 1;
		public bool CursorVisible = true;
		/// <summary>
		/// Number of core node cells; UpdateScore subtracts it so the core itself earns no points.
		/// </summary>
		public int CoreSize = 5;
		public EGridState[,] Grid;
		public Color[,] DebugGrid;
		/// <summary>
		/// Per-cell bitmask of players whose power has reached the cell; bits are only ever set,
		/// and Reset replaces the whole array.
		/// </summary>
		public int[,] PowerGrid;


		private bool Active;

		/// <summary>
		/// RoundStartTime is absolute game time; CurrentTime and TurnStartTime are both seconds
		/// since that start.
		/// </summary>
		private float RoundStartTime;
		private float TurnStartTime;
		private float CurrentTime;

		private bool[] PlayerPassed;
		private int[] Scores;
		/// <summary>
		/// Half-size of the box around the board centre where Reset drops no random nodes.
		/// </summary>
		private int CoreSpacingX = 4;
		private int CoreSpacingY = 4;
		public int Winner = 0;
		private float CursorSpeed = 0.1f;
		/// <summary>
		/// Per player, super nodes collected by power reaching them and not yet placed; a turn does
		/// not end while this is above zero.
		/// </summary>
		private int[] ActiveSuperNodes;
		public bool SuperCursor = false;
		private bool[,] Visited;
		/// <summary>
		/// When true, CheckCursor reads every connected pad, not only the current player's.
		/// </summary>
		private bool HotSwap = true;
		private Renderer Renderer;
		private Random Rand;

		// Core
		public int CoreCount = 1;
		/// <summary>
		/// Start cells for every power and score flood fill, one per core.
		/// </summary>
		public int[] CoreCenterX;
		public int[] CoreCenterY;

		// Piece stuff
		public int CursorIndex;
		public int CursorRotation;
		public int CursorX;
		public int CursorY;
		/// <summary>
		/// Each player's cursor cell, saved when their turn ends and restored when it comes round
		/// again.
		/// </summary>
		private int[] LastX;
		private int[] LastY;
		/// <summary>
		/// Fractional cursor position, so that small per-call moves in CheckCursor add up before
		/// the integer cursor changes.
		/// </summary>
		private Vector2 CursorPos;
		private Utilities.PadState PreviousState;

		private int[,] PieceX;
		private int[,] PieceY;
		private bool[,] PiecesUsed;
		/// <summary>
		/// Current piece's offsets at its current rotation; RotatePiece rotates these in place.
		/// </summary>
		public int[] CurPieceX;
		public int[] CurPieceY;
		/// <summary>
		/// Indexed [piece, rotation, tile]; CreateAllPiecesArray fills all four rotations of each
		/// shape.
		/// </summary>
		public int[,,] AllPiecesX;
		public int[,,] AllPiecesY;

		// Singleton constructor
		private Logic() {
		}

		/// <summary>
		/// Creates the instance on the first call and returns that same object on every later call.
		/// </summary>
		public static Logic Get()
		{
			if (Self == null)
			{
				Self = new Logic();
			}
			return Self;
		}

		// Accessors
		public int NumPlayers {
			get { return PlayerCount; }
		}
		public bool UsingTimeLimit {
			get { return TimeLimitOn; }
		}
		public int CurrentTurn {
			get { return Turn; }
		}
		public float TimeLeft {
			// Both times are counted from round start, so their difference is time spent this
			// turn: limit 10, turn began at 3, now 7.5 gives 2.5 used and 5.5 left.
			get { return (TimeLimit + TurnStartTime - CurrentTime); }
		}

		public int GridWidth {
			get {
				// Reports the allocated array, which keeps its size until the next Reset even if
				// Load or SetParam has changed Width.
				return Grid.GetLength(0);
			}
		}

		public int GridHeight {
			get {
				return Grid.GetLength(1);
			}
		}
		/// <summary>
		/// Must run before Reset, which calls into the renderer.
		/// </summary>
		public void Initialize(Renderer renderer) {
			this.Renderer = renderer;
		}


		/// <summary>
		/// Allocates every board array at the current Width, Height and PlayerCount, so size or
		/// player changes take effect only here. With "SeededRand" set, the same "Seed" gives the
		/// same node layout and piece order.
		/// </summary>
		private void InitStateVars()
		{
			Active = true;
			Grid = new EGridState[Width, Height];
			DebugGrid = new Color[Width, Height];
			PowerGrid = new int[Width, Height];
			Visited = new bool[Width, Height];
			Scores = new int[PlayerCount];
			LastX = new int[PlayerCount];
			LastY = new int[PlayerCount];
			Winner = 0;
			Turn = 1;
			State = -1;
			if (DataCollector.Get().GetBool("SeededRand"))
			{
				Rand = new Random(DataCollector.Get().GetInt("Seed"));
			}
			else
			{
				Rand = new Random();
			}
		}

		/// <summary>
		/// Tile 0 of every shape is (0, 0), so a piece always covers the cursor cell itself.
		/// </summary>
		private void InitPieces()
		{
			PieceX = new int[PieceCount ,PieceSize];
			PieceY = new int[PieceCount ,PieceSize];
			CurPieceX = new int[PieceSize];
			CurPieceY = new int[PieceSize];

			// Piece 0
			PieceX[0,0] =  0;
			PieceY[0,0] =  0;
			PieceX[0,1] =  0;
			PieceY[0,1] =  1;
			PieceX[0,2] =  0;
			PieceY[0,2] =  2;
			PieceX[0,3] =  0;
			PieceY[0,3] = -1;
			PieceX[0,4] =  0;
			PieceY[0,4] = -2;

			// Piece 1
			PieceX[1,0] =  0;
			PieceY[1,0] =  0;
			PieceX[1,1] =  0;
			PieceY[1,1] =  1;
			PieceX[1,2] =  0;
			PieceY[1,2] =  2;
			PieceX[1,3] =  1;
			PieceY[1,3] =  0;
			PieceX[1,4] =  2;
			PieceY[1,4] =  0;

			// Piece 2
			PieceX[2,0] =  0;
			PieceY[2,0] =  0;
			PieceX[2,1] = -1;
			PieceY[2,1] =  0;
			PieceX[2,2] = -1;
			PieceY[2,2] =  1;
			PieceX[2,3] =  1;
			PieceY[2,3] =  0;
			PieceX[2,4] =  1;
			PieceY[2,4] =  1;

			// Piece 3
			PieceX[3,0] =  0;
			PieceY[3,0] =  0;
			PieceX[3,1] = -1;
			PieceY[3,1] =  0;
			PieceX[3,2] = -1;
			PieceY[3,2] =  1;
			PieceX[3,3] =  1;
			PieceY[3,3] =  0;
			PieceX[3,4] =  1;
			PieceY[3,4] = -1;

			// Piece 4
			PieceX[4,0] =  0;
			PieceY[4,0] =  0;
			PieceX[4,1] = -1;
			PieceY[4,1] =  0;
			PieceX[4,2] = -1;
			PieceY[4,2] =  1;
			PieceX[4,3] =  0;
			PieceY[4,3] = -1;
			PieceX[4,4] =  1;
			PieceY[4,4] = -1;

			CreateAllPiecesArray();

			// Each player draws from their own pool of the five shapes; SelectRandomCursorPiece
			// below needs this array, Turn and Rand, so InitStateVars must already have run.
			PiecesUsed = new bool[PlayerCount, PieceCount];
			for (int iPlayer = 0; iPlayer < PlayerCount; iPlayer++ )
			{
				for (int i = 0; i < PieceCount; i++ )
				{
					PiecesUsed[iPlayer, i] = false;
				}
			}

			// basically all that'll be done is the current piece arrays will be set.
			SelectRandomCursorPiece();
			CursorRotation = 0;
		}

		/// <summary>
		/// Each step stores the current offsets and then maps (x, y) to (y, −x), so rotation 0 is
		/// the base shape and rotation r is that map applied r times. Example: (1, 0) → (0, −1) →
		/// (−1, 0) → (0, 1).
		/// </summary>
		private void CreateAllPiecesArray()
		{
			int[] tempPossibleX = new int[PieceSize];
			int[] tempPossibleY = new int[PieceSize];

			AllPiecesX = new int[PieceCount, 4, PieceSize];
			AllPiecesY = new int[PieceCount, 4, PieceSize];

			for (int piece = 0; piece < PieceCount; piece++)
			{
				for (int tile = 0; tile < PieceSize; tile++)
				{
					tempPossibleX[tile] = PieceX[piece, tile];
					tempPossibleY[tile] = PieceY[piece, tile];
				}

				for (int rotation = 0; rotation < 4; rotation++)
				{
					for (int tile = 0; tile < PieceSize; tile++)
					{
						AllPiecesX[piece, rotation, tile] = tempPossibleX[tile];
						AllPiecesY[piece, rotation, tile] = tempPossibleY[tile];

						int tempVal = tempPossibleX[tile];
						tempPossibleX[tile] = tempPossibleY[tile];
						tempPossibleY[tile] = -tempVal;
					}
				}
			}
		}

		/// <summary>
		/// Copies one stored rotation into the caller's arrays; if either is null, both are
		/// replaced by new arrays that reach the caller through ref. Piece and rotation are not
		/// range-checked.
		/// </summary>
		public void GetPiece(int piece, int rotation, ref int[] px, ref int[] py)
		{
			if (px == null || py == null)
			{
				px = new int[PieceSize];
				py = new int[PieceSize];
			}

			for (int tile = 0; tile < PieceSize; tile++)
			{
				px[tile] = AllPiecesX[piece, rotation, tile];
				py[tile] = AllPiecesY[piece, rotation, tile];
			}
		}

		/// <summary>
		/// Finds which shape the current piece is by comparing it tile by tile with every stored
		/// rotation, and returns the first match. Returns 0 when nothing matches. Because
		/// RotatePiece uses the same rotation step and its inverse, a piece set by
		/// SetCurrentCursorPiece always matches its own shape.
		/// </summary>
		public int GetPieceID()
		{
			for (int piece = 0; piece < PieceCount; piece++)
			{
				for (int rot = 0; rot < 4; rot++)
				{
					bool isMatch = true;
					for (int tile = 0; tile < PieceSize; tile++)
					{
						if (AllPiecesX[piece, rot, tile] != CurPieceX[tile] ||
							AllPiecesY[piece, rot, tile] != CurPieceY[tile])
						{
							isMatch = false;
							break;
						}
					}

					if (isMatch)
					{
						return piece;
					}
				}
			}

			return 0;
		}

		// Our methods
		public void Reset()
		{
			// Set up our state variables
			InitStateVars();

			// InitPieces reads PlayerCount, Turn and Rand, so it has to follow InitStateVars.
			InitPieces();

			// Every player starts their first turn at this cell; MakeCursorPosValid below shifts
			// it only if a piece tile would fall off the board.
			CursorX = 7;
			CursorY = 7;
			CursorPos.X = CursorX;
			CursorPos.Y = CursorY;


			SuperCursor = false;
			Renderer.Reset();
			Renderer.SetHighlightColor(Turn);

			ClearGrid(EGridState.EMPTY);
			int i = 0;
			for (i = 0; i < PlayerCount; i++)
			{
				Scores[i] = 0;
				LastX[i] = CursorX;
				LastY[i] = CursorY;
			}

			// On a 21 board Width/2 is 10: style 0 puts a plus of five nodes centred on (10, 10),
			// and style 1 puts two pluses centred on (7, 10) and (13, 10).
			switch (CoreStyle)
			{
				case 1:
					Grid[(Width/2) - 3, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) - 2, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) - 4, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) - 3, Height/2 + 1] = EGridState.NODE_DIM;
					Grid[(Width/2) - 3, Height/2 - 1] = EGridState.NODE_DIM;

					Grid[(Width/2) + 3, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) + 2, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) + 4, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2) + 3, Height/2 + 1] = EGridState.NODE_DIM;
					Grid[(Width/2) + 3, Height/2 - 1] = EGridState.NODE_DIM;

					CoreSize = 10;
					
					CoreCount = 2;
					// Widened so the node-free box covers both cores: on a 21 board only columns x
					// ≤ 3 or x ≥ 17, or rows y ≤ 6 or y ≥ 14, take random nodes.
					CoreSpacingX = 7;
					CoreSpacingY = 4;
	
				    CoreCenterX = new int[CoreCount];
				    CoreCenterY = new int[CoreCount];
					CoreCenterX[0] = (Width/2) - 3;
					CoreCenterY[0] = (Height/2);
					CoreCenterX[1] = (Width/2) + 3;
					CoreCenterY[1] = (Height/2);

				break;

				case 0:
				default:
					Grid[(Width/2), Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2)+1, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2)-1, Height/2] = EGridState.NODE_DIM;
					Grid[(Width/2), Height/2 + 1] = EGridState.NODE_DIM;
					Grid[(Width/2), Height/2 - 1] = EGridState.NODE_DIM;
					CoreSize = 5;
					
					CoreCount = 1;

					CoreSpacingX = 4;
					CoreSpacingY = 4;
	
				    CoreCenterX = new int[CoreCount];
				    CoreCenterY = new int[CoreCount];
					CoreCenterX[0] = (Width/2);
					CoreCenterY[0] = (Height/2);
				break;
			}




			// Nodes are only dropped outside the box of half-size CoreSpacing around the middle,
			// and only on empty cells. The loops keep drawing until the count is reached or no
			// such cell is left free, so a small board gets as many nodes as fit. On a 21 grid
			// with spacing 4, cells with x ≤ 6 or x ≥ 14 qualify, and the same goes for y.
			int FreeCells = 0;
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					if (((x <= Width/2 - CoreSpacingX) || (x >= Width/2 + CoreSpacingX) || (y <= Height/2 - CoreSpacingY) || (y >= Height/2 + CoreSpacingY)) && Grid[x,y] == EGridState.EMPTY)
						FreeCells++;
				}
			}
			i = 0;
			// Cells are drawn over the whole board and retried when inside the box or occupied, so
			// the number of retries grows as free cells run out.
			while (i < NodeCount && FreeCells > 0)
			{

				int MinX = Width/2 - CoreSpacingX;
				int MaxX = Width/2 + CoreSpacingX;
				int MinY = Height/2 - CoreSpacingY;
				int MaxY = Height/2 + CoreSpacingY;
				int rx = Rand.Next(Width);
				int ry = Rand.Next(Height);
                
				if( (rx <= MinX) || (rx >= MaxX) || (ry <= MinY) || (ry >= MaxY) )
				{
            		if(Grid[rx,ry] == EGridState.EMPTY )
            		{
            			Grid[rx,ry] = EGridState.NODE_DIM;
            			i++;
            			FreeCells--;
            		}
				}
			}
			i = 0;
			// Super nodes come after regular nodes and use the same FreeCells count, so they get
			// only the cells the nodes left.
			while (i < SuperNodeCount && FreeCells > 0)
			{
				int MinX = Width/2 - CoreSpacingX;
				int MaxX = Width/2 + CoreSpacingX;
				int MinY = Height/2 - CoreSpacingY;
				int MaxY = Height/2 + CoreSpacingY;
				int rx = Rand.Next(Width);
				int ry = Rand.Next(Height);
                
				if( (rx <= MinX) || (rx >= MaxX) || (ry <= MinY) || (ry >= MaxY) )
				{
            		if(Grid[rx,ry] == EGridState.EMPTY )
            		{
            			Grid[rx,ry] = EGridState.SUPER_NODE;
            			i++;
            			FreeCells--;
            		}
				}
			}

			MakeCursorPosValid();
			CursorVisible = true;
			PreviousState.A = true;
			PreviousState.B = true;
			PreviousState.X = true;
			PreviousState.Y = true;
			PreviousState.CursorSpeed = CursorSpeed;
			// These arrays must exist before PowerTheGrid, since RecursePower counts super nodes
			// it reaches into ActiveSuperNodes.
			PlayerPassed = new bool[PlayerCount];
			ActiveSuperNodes = new int[PlayerCount];
			for(i = 0; i < PlayerCount; i++)
			{
				// Player 1's pass lights the core; later passes find it already NODE_LIT and only
				// set their PowerGrid bit. Any super node reached is removed from the board, and
				// the count is then zeroed so nobody starts holding one.
				PowerTheGrid(i+1);
				ActiveSuperNodes[i] = 0;
			}

			// A false flag clears every player's pass flag, whatever player number is given.
			SetPlayerPassed(1,false);
		}

		public void Update(GameTime Time)
		{
			// The first Update after Reset takes the round start from game time, and the first
			// turn is counted as starting at 0.
			if (State == -1)
			{
				RoundStartTime = (float)Time.TotalGameTime.TotalSeconds;
				TurnStartTime = 0;
				State = 0;
			}

			CurrentTime = (float)Time.TotalGameTime.TotalSeconds - RoundStartTime;
			float LocalTime = CurrentTime - TurnStartTime;

			if (State == 0) {
				// True only when the limit is on and the turn has run past it: limit 10 and 10.2 s
				// elapsed give 1 − 1.02 < 0.
				bool TimeOut = TimeLimitOn && (1.0f - (LocalTime/TimeLimit)) < 0.0f;
				bool CursorPlace = false;
				bool Pass = false;
				bool RotL = false;
				bool RotR = false;
				// The current player's controller, human or AI, moves the cursor through the refs
				// and reports this frame's actions.
				PlayerManager.Get().Decide(this, Turn, ref CursorX, ref CursorY, out CursorPlace, out RotL, out RotR, out Pass);
				// Right rotation passes CCW = true, the same (x, y) → (y, −x) step as the stored
				// rotations; only left rotation passes false.
				if (RotR || RotL)
                    RotatePiece(RotR);

				// Keeps every piece tile on the board after a move or rotation, so the Grid reads
				// in PlacePiece below stay in range.
				MakeCursorPosValid();

				// A place request after time has run out is ignored here and the turn ends through
				// the branch below.
				if ((CursorPlace) && !TimeOut)
				{
					bool pieceplaced = false;					
					if(SuperCursor)
					{
						// A new node can join other players' chains, so power and score are
						// recomputed for all players, and the power sound plays once for each
						// player whose score rose.
						if (PlaceSuperNode())
						{
							Renderer.NotifySuperNodePlaced(Time);
							ActiveSuperNodes[Turn-1]--;
							pieceplaced = true;

							int previousScore;
							for(int i = 1; i < PlayerCount+1; i++)
							{
                                previousScore = Scores[i - 1];
								PowerTheGrid(i);
								UpdateScore(i);
								if (Scores[i-1] > previousScore)
								{
									SoundManager.Get().PlaySound("power1");
								}
							}

							SoundManager.Get().PlaySound("crunch1");
						}
					}
					else
					{
						// A piece is always the current player's, so only that player's power and
						// score are recomputed.
						if (PlacePiece())
						{
							pieceplaced = true;

							int previousScore = Scores[Turn-1];
							PowerTheGrid(Turn);
							UpdateScore(Turn);
							Renderer.NotifyPiecePlaced(Time);
							if (previousScore < Scores[Turn-1])
							{
								SoundManager.Get().PlaySound("power1");
							}
							SoundManager.Get().PlaySound("crunch1");
							
							// The cursor switches to single-cell mode; if the player holds no
							// super nodes, the block below clears it again and ends the turn.
							SuperCursor = true;
						}
					}

					// The turn ends only when the player has no super nodes left to place; placing
					// one can reach more, which keeps the turn going.
					if (pieceplaced && ActiveSuperNodes[Turn-1] == 0)
					{
						// Any placement clears every pass flag, so the all-passed end condition
						// needs all players to pass with no placement in between.
						SetPlayerPassed(Turn, false);
						SuperCursor = false;
						int OldTurn = Turn;
						// Player numbers are 1-based: with 3 players, 3 wraps to 1.
						Turn = (Turn % PlayerCount) + 1;

						PlayerManager.Get().NewTurn(this, Turn);
						
						Renderer.SetHighlightColor(Turn);
						Renderer.NotifyTurnEnded(Time, OldTurn, Turn);
						
						// Draws from the new player's pool, so it must run after Turn changes.
						SelectRandomCursorPiece();
						LastX[OldTurn-1] = CursorX;
						CursorX = LastX[Turn-1];
						LastY[OldTurn-1] = CursorY;
						CursorY = LastY[Turn-1];

						// The restored cell may not fit the new player's freshly drawn piece.
						MakeCursorPosValid();
						SoundManager.Get().PlaySound("crunch1");
					}

					if (pieceplaced)
					{
						// Every successful placement, including a super node mid-turn, restarts
						// the turn clock.
						TurnStartTime = CurrentTime;
					}

				} else if (Pass || TimeOut) {
					// Only an explicit pass sets the flag; a timeout ends the turn without it, so
					// timeouts alone never end a game under end condition 0.
					if (Pass)
					{
						SetPlayerPassed(Turn, true);
					}

					// Super nodes still held when the turn ends this way are lost.
					ActiveSuperNodes[Turn-1] = 0;
					SuperCursor = false;
					int OldTurn = Turn;
					this.Turn = (Turn % PlayerCount) + 1;

					PlayerManager.Get().NewTurn(this, Turn);

					Renderer.NotifyTurnEnded(Time, OldTurn, Turn);
					LastX[OldTurn-1] = CursorX;
					CursorX = LastX[Turn-1];
					LastY[OldTurn-1] = CursorY;
					CursorY = LastY[Turn-1];

					Renderer.SetHighlightColor(Turn);

					SelectRandomCursorPiece();
					MakeCursorPosValid();
					TurnStartTime = CurrentTime;
				}

				if (IsGameOver()) {
					// 0 means a tie for the top score.
					Winner = DetermineWinner();
					// The clock restarts at game over, so in state 1 CurrentTime counts from there
					// and is compared with TimeOutTime.
					RoundStartTime = (float)Time.TotalGameTime.TotalSeconds;
					Renderer.ChangeGlowColor(Time, Winner);
					PreviousState.Reset();
					Renderer.CursorVisible = false;
					Turn = 0;
					State = 1;
				}
				
				if (State != 0) {
					CursorVisible = false;
				}
			}
			else if (State == 1)
			{
                bool a = false, b = false, x = false, y = false;

                Utilities.CheckButtons(0, out a, out b, out x, out y, ref PreviousState);

				// if we're pitting AIs against each other
				if (DataCollector.Get().GetBool("AIBattle"))
				{
					DataCollector DataMan = DataCollector.Get();
					{
						string key = "PlayerWins";

						key += Winner.ToString();
						DataMan.Increment(key);
						DataMan.Increment("RoundCount");

						Reset();
						Turn = (DataMan.GetInt("RoundCount") % PlayerCount) + 1;
						Renderer.Get().SetHighlightColor(Turn);

						if (DataMan.GetInt("RoundCount") == DataMan.GetInt("NumberOfRounds"))
						{
							DataMan.SetValue("RoundCount", 0);
							Active = false;
						}
					}
				}

				// Once TimeOutTime seconds have passed since game over, any of the four buttons
				// records the win under "PlayerWins" plus the winner number ("PlayerWins0" for a
				// tie) and ends the game.
				if (CurrentTime > TimeOutTime) {
					if (a || b || x || y)
					{
						DataCollector DataMan = DataCollector.Get();
						string key = "PlayerWins";

						key += Winner.ToString();
						DataMan.Increment(key);
						DataMan.Increment("RoundCount");

						Active = false;
					}
				}
			}
		}

		/// <summary>
		/// Loads the shape at rotation 0, so a newly drawn piece always starts unrotated.
		/// </summary>
		private void SetCurrentCursorPiece(int iPiece) {

			CursorIndex = iPiece;
			CursorRotation = 0;
			for(int i = 0; i < PieceSize; i++)
			{
				CurPieceX[i] = PieceX[iPiece,i];
				CurPieceY[i] = PieceY[iPiece,i];
			}
		}


		/// <summary>
		/// Picks uniformly among the current player's unused shapes and marks the pick used; once
		/// all five are used the pool is refilled. Example: used {0, 2}, Rand gives 1; the loop
		/// skips 0, counts 1 as unused number 0, skips 2, and picks 3 as unused number 1.
		/// </summary>
		private void SelectRandomCursorPiece() {
			int numUnusedPieces = 0;
			for (int i = 0; i < PieceCount; i++)
			{
				if (!PiecesUsed[Turn-1, i])
				{
					numUnusedPieces++;
				}
			}

			if (numUnusedPieces == 0)
			{
				numUnusedPieces = PieceCount;
				for (int i = 0; i < PieceCount; i++)
				{
					PiecesUsed[Turn-1, i] = false;
				}
			}

			int chosenPiece = Rand.Next(numUnusedPieces);
			int unusedChecked = 0;
			for (int i = 0; i < PieceCount; i++)
			{
				if (unusedChecked == chosenPiece && !PiecesUsed[Turn-1, i])
				{
					PiecesUsed[Turn-1, i] = true;
					SetCurrentCursorPiece(i);
					return;
				}
				else
				{
					if (!PiecesUsed[Turn-1, i])
					{
						unusedChecked++;
					}
				}
			}


		}


		/// <summary>
		/// Adds HighlightOffset under the cursor, and HideCursor subtracts it. Both must run with
		/// the same cursor cell, piece, rotation and SuperCursor value, or cells keep a shifted
		/// value.
		/// </summary>
		public void HighlightCursor()
		{
			if (SuperCursor)
			{
				Grid[CursorX, CursorY] = Grid[CursorX, CursorY] + HighlightOffset;
			}
			else
			{
				int TestX, TestY;
				for (int i = 0; i < PieceSize; i++)
				{
					TestX = CursorX + CurPieceX[i];
					TestY = CursorY + CurPieceY[i];
					Grid[TestX, TestY] = Grid[TestX, TestY] + HighlightOffset;
				}
			}
		}

		public void HideCursor()
		{
			if (SuperCursor)
			{
				Grid[CursorX, CursorY] = Grid[CursorX, CursorY] - HighlightOffset;
			}
			else
			{
				int TestX, TestY;
				for (int i = 0; i < PieceSize; i++)
				{
					TestX = CursorX + CurPieceX[i];
					TestY = CursorY + CurPieceY[i];
					Grid[TestX, TestY] = Grid[TestX, TestY] - HighlightOffset;
				}
			}
		}

		/// <summary>
		/// Finds the bounding box of the piece's tiles around the cursor and shifts the cursor by
		/// any overhang. Example: on a 21 board a vertical five-line (y −2..2) at CursorY 20 has
		/// MaxY 22, so CursorY becomes 20 + 21 − 22 − 1 = 18. In super mode only the single cursor
		/// cell is used, and it is not adjusted.
		/// </summary>
		private void MakeCursorPosValid()
		{
			if (SuperCursor)
			{
				return;
			}

			int MinX = Width, MaxX = 0;
			int MinY = Height, MaxY = 0;
			int TestX, TestY;

			for (int i = 0; i < PieceSize; i++)
			{
				TestX = CursorX + CurPieceX[i];
				TestY = CursorY + CurPieceY[i];
				if (TestX < MinX) MinX = TestX;
				if (TestX > MaxX) MaxX = TestX;
				if (TestY < MinY) MinY = TestY;
				if (TestY > MaxY) MaxY = TestY;
			}

			if (MinX < 0)
			{
				CursorX -= MinX;
			}

			if (MaxX >= Width)
			{
				CursorX += Width-MaxX-1;
			}

			if (MinY < 0)
			{
				CursorY -= MinY;
			}

			if (MaxY >= Height)
			{
				CursorY += Height-MaxY-1;
			}
		}

		/// <summary>
		/// CCW applies (x, y) → (y, −x) and raises CursorRotation by one; otherwise the inverse (x,
		/// y) → (−y, x) lowers it, with +4 keeping the result non-negative: 0 becomes (0 − 1 + 4) %
		/// 4 = 3.
		/// </summary>
		private void RotatePiece(bool CCW) {

			if (SuperCursor)
			{
				return;
			}

			int mult = CCW ? 1 : -1;
			CursorRotation = (CursorRotation + mult + 4) % 4;
			for (int i = 0; i < PieceSize; i++)
			{
				int Temp = CurPieceX[i];
				CurPieceX[i] = mult * CurPieceY[i];
				CurPieceY[i] = -Temp * mult;
			}
		}

		/// <summary>
		/// All five cells are checked before any is written, so a blocked placement leaves the grid
		/// unchanged. Writing Turn stores the player's unpowered tile value (1–4).
		/// </summary>
		private bool PlacePiece() {
			bool SpaceFree = true;
			int TestX, TestY;
			for (int i = 0; i < PieceSize; i++)
			{
				TestX = CursorX+CurPieceX[i];
				TestY = CursorY+CurPieceY[i];
				if (Grid[TestX, TestY] != EGridState.EMPTY)
				{
					SpaceFree = false;
				}
			}
			
			
			if (SpaceFree)
			{
				for (int i = 0; i < PieceSize; i++)
				{
					TestX = CursorX+CurPieceX[i];
					TestY = CursorY+CurPieceY[i];
					Grid[TestX, TestY] = (EGridState)Turn; // Player that wants to place a piece
				}
			}
			return SpaceFree;
		}

		/// <summary>
		/// Succeeds on any cell that is not already a node, including any player's tiles, and turns
		/// it into an unpowered node.
		/// </summary>
		private bool PlaceSuperNode()
		{
			if (Grid[CursorX, CursorY] != EGridState.NODE_DIM && Grid[CursorX, CursorY] != EGridState.NODE_LIT)
			{
				Grid[CursorX, CursorY] = EGridState.NODE_DIM;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Width and Height are always set together by Load and SetParam, so the swapped bounds
		/// still cover the whole square board. Visited is shared by all cores, so a cell reached
		/// from one core is not entered again from another.
		/// </summary>
		private void PowerTheGrid(int Player)
		{

			for (int iy = 0; iy < Width; iy++)
			{
				for (int ix = 0; ix < Height; ix++)
				{
					Visited[ix,iy] = false;
				}
			}

			
			for (int iCluster = 0; iCluster < CoreCount; iCluster++)
			{
				RecursePower(CoreCenterX[iCluster], CoreCenterY[iCluster], Player);
			}
		}

		/// <summary>
		/// Lights the player's own unpowered tiles and unpowered nodes it reaches, and records the
		/// player's bit on lit nodes. It spreads through the player's tiles, lit or not, and
		/// through any node, and stops at other players' tiles and empty cells. An adjacent super
		/// node is removed and counted for the player. Nothing here dims a cell, so lit cells stay
		/// lit.
		/// </summary>
		private void RecursePower(int X, int Y, int Player) {
			if ((int)Grid[X,Y] == Player || Grid[X,Y] == EGridState.NODE_DIM) {
				Grid[X,Y] += PowerOffset;
				PowerGrid[X,Y] |= (1 << Player);
			}
			if (Grid[X,Y] == EGridState.NODE_LIT) {
				PowerGrid[X,Y] |= (1 << Player);
			}

			Visited[X,Y] = true;

			// Left
			if (X > 0 && Visited[X-1,Y] == false) {
				Visited[X-1,Y] = true;
				if (Grid[X-1,Y] == (EGridState)Player || Grid[X-1,Y] == (EGridState)(Player + PowerOffset) || Grid[X-1,Y] == EGridState.NODE_DIM || Grid[X-1,Y] == EGridState.NODE_LIT) {
					RecursePower(X-1,Y,Player);
				}
				else if (Grid[X-1,Y] == EGridState.SUPER_NODE) {
					ActiveSuperNodes[Player-1]++;
					Grid[X-1,Y] = EGridState.EMPTY;
				}
			}

			// Right
			if (X < (Width-1) && Visited[X+1,Y] == false) {
				Visited[X+1,Y] = true;
				if (Grid[X+1,Y] == (EGridState)Player || Grid[X+1,Y] == (EGridState)(Player + PowerOffset) || Grid[X+1,Y] == EGridState.NODE_DIM || Grid[X+1,Y] == EGridState.NODE_LIT) {
					RecursePower(X+1,Y,Player);
				}
				else if (Grid[X+1,Y] == EGridState.SUPER_NODE) {
					ActiveSuperNodes[Player-1]++;
					Grid[X+1,Y] = EGridState.EMPTY;
				}
			}

			// Up
			if (Y > 0 && Visited[X,Y-1] == false) {
				Visited[X,Y-1] = true;
				if (Grid[X,Y-1] == (EGridState)Player || Grid[X,Y-1] == (EGridState)(Player + PowerOffset) || Grid[X,Y-1] == EGridState.NODE_DIM || Grid[X,Y-1] == EGridState.NODE_LIT) {
					RecursePower(X,Y-1,Player);
				}
				else if (Grid[X,Y-1] == EGridState.SUPER_NODE) {
					ActiveSuperNodes[Player-1]++;
					Grid[X,Y-1] = EGridState.EMPTY;
				}
			}

			// Down
			if (Y < (Height-1) && Visited[X,Y+1] == false) {
				Visited[X,Y+1] = true;
				if (Grid[X,Y+1] == (EGridState)Player || Grid[X,Y+1] == (EGridState)(Player + PowerOffset) || Grid[X,Y+1] == EGridState.NODE_DIM || Grid[X,Y+1] == EGridState.NODE_LIT) {
					RecursePower(X,Y+1,Player);
				}
				else if (Grid[X,Y+1] == EGridState.SUPER_NODE) {
					ActiveSuperNodes[Player-1]++;
					Grid[X,Y+1] = EGridState.EMPTY;
				}
			}
		}

		/// <summary>
		/// Each player's score counts every lit node their chain reaches, core included; the offset
		/// is the same for everyone, so ranking matches UpdateScore. A tie with the current best
		/// sets the result to 0 until a later higher score: 5, 5, 3 gives 0 and 5, 5, 7 gives 3. If
		/// nobody scores above 0, the result is 0.
		/// </summary>
		private int DetermineWinner()
		{
			int ResultPlayer = 0;
			int HighScore = 0;
			for (int iPlayer = 0; iPlayer < PlayerCount; iPlayer++)
			{
				for (int ix = 0; ix < Width; ix++)
				{
					for (int iy = 0; iy < Height; iy++)
					{
						Visited[ix,iy] = false;
					}
				}

				int Score = 0;
				for (int iCluster = 0; iCluster < CoreCount; iCluster++)
				{
					RecurseScore(CoreCenterX[iCluster], CoreCenterY[iCluster], iPlayer+1, ref Score);
				}

				if (Score > HighScore)
				{
					ResultPlayer = iPlayer + 1;
					HighScore = Score;
				}
				else if (Score == HighScore)
				{
					ResultPlayer = 0;
				}
			}
			return ResultPlayer;
		}

		/// <summary>
		/// Follows only lit cells: the player's own lit tiles and any lit node, even one another
		/// player lit. Only nodes add to the score, not tiles.
		/// </summary>
		private void RecurseScore(int X, int Y, int Player, ref int Score) {
			if (Grid[X,Y] == EGridState.NODE_LIT) {
				Score++;
			}

			Visited[X,Y] = true;

			// Left
			if (X > 0 && Visited[X-1,Y] == false) {
				Visited[X-1,Y] = true;
				if (Grid[X-1,Y] == (EGridState)(Player + PowerOffset) || Grid[X-1,Y] == EGridState.NODE_LIT) {
					RecurseScore(X-1,Y,Player,ref Score);
				}
			}

			// Right
			if (X < (Width-1) && Visited[X+1,Y] == false) {
				Visited[X+1,Y] = true;
				if (Grid[X+1,Y] == (EGridState)(Player + PowerOffset) || Grid[X+1,Y] == EGridState.NODE_LIT) {
					RecurseScore(X+1,Y,Player,ref Score);
				}
			}

			// Up
			if (Y > 0 && Visited[X,Y-1] == false) {
				Visited[X,Y-1] = true;
				if (Grid[X,Y-1] == (EGridState)(Player + PowerOffset) || Grid[X,Y-1] == EGridState.NODE_LIT) {
					RecurseScore(X,Y-1,Player,ref Score);
				}
			}

			// Down
			if (Y < (Height-1) && Visited[X,Y+1] == false) {
				Visited[X,Y+1] = true;
				if (Grid[X,Y+1] == (EGridState)(Player + PowerOffset) || Grid[X,Y+1] == EGridState.NODE_LIT) {
					RecurseScore(X,Y+1,Player,ref Score);
				}
			}
		}

		/// <summary>
		/// Example: the single core (5 nodes) linked to 3 more lit nodes gives 8 − 5 = 3.
		/// </summary>
		private void UpdateScore(int Player) {
			for (int iy = 0; iy < Width; iy++)
			{
				for (int ix = 0; ix < Height; ix++)
				{
					Visited[ix,iy] = false;
				}
			}

			int Score = 0;
			for (int iCluster = 0; iCluster < CoreCount; iCluster++)
			{
				RecurseScore(CoreCenterX[iCluster], CoreCenterY[iCluster], Player, ref Score);
			}
			Score -= CoreSize; // Dont count the center node
			Scores[Player-1] = Score;
		}

		/// <summary>
		/// Out-of-range player numbers return 0 instead of indexing Scores.
		/// </summary>
		public int GetScore(int player)
		{
			if (player > 0 && player <= PlayerCount)
			{
				return Scores[player-1];
			}

			return 0;
		}

		/// <summary>
		/// Sums moves from every pad allowed by Player, Player 0 or HotSwap, plus the arrow keys,
		/// each scaled by CursorSpeed. Up lowers Y, so stick Y is subtracted. A total move of
		/// length under 0.1 snaps the fractional position back to the integer cursor, dropping any
		/// drift. The result is clamped to the board and rounded: 7.4 gives 7, 7.5 gives 8.
		/// </summary>
		private void CheckCursor(int Player, ref int X, ref int Y) {
			Vector2 Move = Vector2.Zero;

			for (int iPlayer = 1; iPlayer < 5; iPlayer++) {
				if ((Player == iPlayer || Player == 0 || HotSwap)) {
					if (GamePad.GetState((PlayerIndex)(iPlayer-1)).IsConnected) {
						Move.X += GamePad.GetState((PlayerIndex)(iPlayer-1)).ThumbSticks.Left.X * CursorSpeed;
						Move.Y -= GamePad.GetState((PlayerIndex)(iPlayer-1)).ThumbSticks.Left.Y * CursorSpeed;
						Move.X -= (GamePad.GetState((PlayerIndex)(iPlayer-1)).DPad.Left==ButtonState.Pressed)?CursorSpeed:0.0f;
						Move.X += (GamePad.GetState((PlayerIndex)(iPlayer-1)).DPad.Right==ButtonState.Pressed)?CursorSpeed:0.0f;
						Move.Y -= (GamePad.GetState((PlayerIndex)(iPlayer-1)).DPad.Up==ButtonState.Pressed)?CursorSpeed:0.0f;
						Move.Y += (GamePad.GetState((PlayerIndex)(iPlayer-1)).DPad.Down==ButtonState.Pressed)?CursorSpeed:0.0f;
					}	
				}
			}

			KeyboardState ks = Keyboard.GetState();
			if (ks.IsKeyDown(Keys.Left))
			{
				Move.X -= CursorSpeed;
			}

			ks = Keyboard.GetState();
			if (ks.IsKeyDown(Keys.Right))
			{
				Move.X += CursorSpeed;
			}

			ks = Keyboard.GetState();
			if (ks.IsKeyDown(Keys.Up))
			{
				Move.Y -= CursorSpeed;
			}

			if (Keyboard.GetState().IsKeyDown(Keys.Down))
			{
				Move.Y += CursorSpeed;
			}

			if (Move.LengthSquared() < 0.01f)
			{
				CursorPos.X = CursorX;
				CursorPos.Y = CursorY;
			}
			else
			{
				CursorPos = CursorPos + Move;
			}

			CursorPos.X = Math.Max(CursorPos.X, 0.0f);
			CursorPos.X = Math.Min(CursorPos.X, Width-1);
			CursorPos.Y = Math.Max(CursorPos.Y, 0.0f);
			CursorPos.Y = Math.Min(CursorPos.Y, Height-1);

			X = (int)(CursorPos.X + 0.5f);
			Y = (int)(CursorPos.Y + 0.5f);
			
		}

		public void ClearInput() {
			PreviousState.Reset();
			PreviousState.CursorSpeed = CursorSpeed;
		}

		private bool IsGameOver()
		{
			// Read on every call, so changing "EndCondition" mid-game takes effect on the next
			// frame.
			int endCndtn = DataCollector.Get().GetInt("EndCondition");

			// If the end condition is when a player decides to stop
			if (endCndtn == 0)
			{
				bool gameIsOver = true;
				for (int iPlayer = 0; iPlayer < PlayerCount; iPlayer++)
				{
					if (PlayerPassed[iPlayer] == false)
					{
						gameIsOver = false;
					}
				}
				return gameIsOver;
			}
			// if the end condition is when a player hits a certain score
			else if (endCndtn == 1)
			{
				int lim = DataCollector.Get().GetInt("ScoreLimit");
				for (int iPlayer = 0; iPlayer < PlayerCount; iPlayer++)
				{
					if (GetScore(iPlayer+1) >= lim)
					{
						return true;
					}
				}
				return false;
			}

			// Any end condition other than 0 or 1 never ends the game.
			return false;
		}

		private void SetPlayerPassed(int iPlayer, bool bPassed) {
			if (!bPassed) {
				for (int i = 0; i < PlayerCount; i++) {
					PlayerPassed[i] = false;
				}
				return;
			}

			PlayerPassed[iPlayer-1] = true;
		}

		public bool IsActive()
		{
			return Active;
		}

		/// <summary>
		/// Returns false and changes nothing if the arrays are null or differ in length. Unknown
		/// names are ignored and a later duplicate wins. Bad number text makes Convert throw
		/// partway through, leaving the earlier values set. Nothing takes effect until the next
		/// Reset.
		/// </summary>
		public bool Load(string[] paramNames, string[] paramValues)
		{
			if (paramNames == null || paramValues == null || paramNames.Length != paramValues.Length)
			{
				return false;
			}

			for (int i = 0; i < paramNames.Length; i++)
			{
				if (paramNames[i] == "Size")
				{
					Width = Height = Convert.ToInt32(paramValues[i]);
				}
				if (paramNames[i] == "Nodes")
				{
					NodeCount = Convert.ToInt32(paramValues[i]);
				}
				if (paramNames[i] == "SuperNodes")
				{
					SuperNodeCount = Convert.ToInt32(paramValues[i]);
				}
				if (paramNames[i] == "Core")
				{
					CoreStyle = Convert.ToInt32(paramValues[i]);
				}				
				if (paramNames[i] == "Players")
				{
					PlayerCount = Convert.ToInt32(paramValues[i]);
				}
				if (paramNames[i] == "TimeLimit")
				{
					TimeLimit = (float)Convert.ToDouble(paramValues[i]);
					// A limit of zero or less turns the timer off.
					TimeLimitOn = TimeLimit > 0.0;
				}
				if (paramNames[i] == "HotSwap")
				{
					HotSwap = Convert.ToBoolean(paramValues[i]);
				}
			}

			// 9 is the smallest size where the two-core layout's outer cells at Width/2 ± 4 stay
			// on the board (4 − 4 = 0, 4 + 4 = 8).
			if (Width < 9)
			{
				Width = Height = 9;
			}

			if (NodeCount < 1)
			{
				NodeCount = 1;
			}

			return true;
		}

		/// <summary>
		/// Splits "Name:Value" at the first colon. Text with no colon makes IndexOf return −1, and
		/// Substring then throws. Unlike Load, values are stored as given, with no minimum size or
		/// node count, and unknown names are ignored.
		/// </summary>
		public void SetParam(string param)
		{
			int index = param.IndexOf(':');
			string SubString = param.Substring(0, index);
			string RestOfString = param.Substring(index+1);

			if (SubString == "Size")
			{
				Width = Height = Convert.ToInt32(RestOfString);
			}
			else if (SubString == "Players")
			{
				PlayerCount = Convert.ToInt32(RestOfString);
			}
			else if (SubString == "TimeLimit")
			{
				if (RestOfString == "off")
				{
					TimeLimitOn = false;
				}
				else
				{
					TimeLimitOn = true;
					// Read as a whole number here, while Load accepts fractional seconds.
					TimeLimit = Convert.ToInt32(RestOfString);
				}
			}
			else if (SubString == "PlayerType")
			{
				// "None" leaves the player type unchanged; any other value goes to the player
				// chosen by "EditPlayer".
				if (RestOfString != "None")
				{
					int iPlayer = DataCollector.Get().GetInt("EditPlayer");
					PlayerManager.Get().SetPlayerType(iPlayer, RestOfString);
				}
			}
			else if (SubString == "NodeCount")
			{
				NodeCount = Convert.ToInt32(RestOfString);
			}
			else if (SubString == "SuperNodeCount")
			{
				SuperNodeCount = Convert.ToInt32(RestOfString);
			}
			else if (SubString == "CoreStyle")
			{
				CoreStyle = Convert.ToInt32(RestOfString);
			}
		}

		/// <summary>
		/// The swapped loop bounds cover every cell because Width and Height are always equal.
		/// </summary>
		public void ClearGrid(EGridState Value) {
			for (int iy = 0; iy < Width; iy++)
			{
				for (int ix = 0; ix < Height; ix++)
				{
					Grid[ix,iy] = Value;
				}
			}
		}
	}
}
