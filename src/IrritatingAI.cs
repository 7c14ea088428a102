/*
 * Computer player that picks one opponent and, each turn, looks for the piece placement that most
 * lengthens or cuts that opponent's routes from unpowered nodes to its powered cells. Initialize
 * measures each such node's shortest route with a wave search and records in pathGrid which nodes'
 * routes cross each cell. Harass simulates one placement on copied grids, re-measures only the
 * nodes listed under the covered cells and keeps the best score in a PlaceResult. MultiHarass
 * spreads the scan over positions and rotations across frames, and Decide turns the finished
 * result into cursor moves, rotations, a place or a pass.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Connexus
{
    class IrritatingAI : ConnexusPlayer
    {
        /// <summary>
        /// Plain grid coordinate, used for the wave search's frontier lists.
        /// </summary>
        public class GridCell
        {
            public GridCell()
            {
            }

            public GridCell(int x, int y)
            {
                this.X = x;
                this.Y = y;
            }

            public int X;
            public int Y;
        };

        /// <summary>
        /// Unpowered node of the target with its measured route length, -1 when no route was found.
        /// </summary>
        public class EnemyNode : GridCell
        {
            public EnemyNode()
            {
            }

            public int Dist;
        };

        /// <summary>
        /// Best placement found so far. Pain and Blocked start at 0, so a placement must score
        /// above zero in one of them before CanPlace becomes true.
        /// </summary>
        public class PlaceResult
        {
            public PlaceResult()
	        {
                Pain = 0;
                Blocked = 0;
                CanPlace = false;
	        }

            public int X;
            public int Y;
            public int Rot;
            public bool CanPlace;
            public int Pain;
            public int Blocked;
        }

        private PlaceResult Decision = new PlaceResult();
        /// <summary>
        /// 0-based player index, -1 until chosen; the matching grid slot is Target + 1.
        /// </summary>
        private int Target;
        /// <summary>
        /// Distance meaning "not reached yet", set in Decide from the grid size before any search
        /// reads it.
        /// </summary>
        private int InvalidDist;

        /// <summary>
        /// True once a full scan has finished and Decision is ready to act on.
        /// </summary>
        private bool Decided;
        /// <summary>
        /// Counter-clockwise turns already requested for the current decision; cleared when a new
        /// scan starts.
        /// </summary>
        private int Rotations;

        /// <summary>
        /// Resume point of the incremental scan; all three at 0 means the next MultiHarass call
        /// starts a fresh scan.
        /// </summary>
        private int ConsiderX;
        private int ConsiderY;
        private int ConsiderR;

        /// <summary>
        /// Nodes, path grid and rotation count that Initialize prepares at the start of a scan;
        /// every Harass call of that scan reuses them.
        /// </summary>
        List<EnemyNode> ScratchNodes;
        List<EnemyNode>[,] ScratchPathGrid;
        int ScratchNumRotations;

        public IrritatingAI()
        {
            Target = -1;
            Decided = false;
            ConsiderX = 0;
            ConsiderY = 0;
            ConsiderR = 0;
        }

        /// <summary>
        /// Takes the first non-empty candidate list: players whose name contains a fixed string
        /// (compared upper-cased), else human players, else players that are not this AI type, else
        /// anyone but this instance, else player 0.
        /// </summary>
        public virtual int ChooseTarget(int numPlayers)
        {
            List<int> options = new List<int>();

            // See if there are specific players we want to target
            for (int p = 0; p < numPlayers; ++p)
            {
                string name = PlayerManager.Get().PlayerName[p];

                if (name.ToUpper().IndexOf("QUINN") != -1)
                    options.Add(p);
            }

            // Otherwise see if a human is playing so we can be irritating
            if (options.Count == 0)
            {
                for (int p = 0; p < numPlayers; ++p)
                {
                    ConnexusPlayer player = PlayerManager.Get().PlayerControllers[p];

                    if (player is HumanPlayer)
                        options.Add(p);
                }
            }

            // Otherwise, just someone who's not this AI (!)
            if (options.Count == 0)
            {
                for (int p = 0; p < numPlayers; ++p)
                {
                    ConnexusPlayer player = PlayerManager.Get().PlayerControllers[p];

                    if (!(player is IrritatingAI))
                        options.Add(p);
                }
            }
            
            // Also otherwise, just not this.
            if (options.Count == 0)
            {
                for (int p = 0; p < numPlayers; ++p)
                {
                    ConnexusPlayer player = PlayerManager.Get().PlayerControllers[p];

                    if (player != this)
                        options.Add(p);
                }
            }

            // All else fails, just pick the first player.
            if(options.Count == 0)
                options.Add(0);

            // Now pick an item to hash
            // (We hash so that this doesn't changes each frame)
            int hash = 0;
            // The sum of all name hash codes selects among the candidates, so the pick stays the
            // same while the names are unchanged. Example: hash -7 with 3 candidates gives index 7
            // % 3 = 1.
            foreach (string name in PlayerManager.Get().PlayerName)
                hash += name.GetHashCode();

            return options[Math.Abs(hash) % options.Count];
        }

        public void MultiHarass(Logic logic, int target, int numTries, ref PlaceResult Decision, out bool complete)
        {
            // All zeros mark a fresh scan, so the path data is rebuilt and Rotations is cleared
            // before any placement is tried.
            if (ConsiderX == 0 && ConsiderY == 0 && ConsiderR == 0)
            {
                Initialize(logic, Target, ref ScratchNodes, ref ScratchPathGrid, ref Decision, ref ScratchNumRotations);
                Rotations = 0;
            }

            complete = false;

            int count = 0;
            // numTries counts only placements that fit; positions where the piece cannot go are
            // skipped without counting, so one call may step over many positions.
            while(count < numTries)
            {
                bool valid;
                Harass(logic, Target, ScratchPathGrid, ConsiderX, ConsiderY, ConsiderR, ref Decision, out valid);

                if(valid)
                    count++;

                // Rotation advances fastest, then x, then y. Example: with 4 rotations, (x 3, y 0,
                // r 3) steps to (4, 0, 0). After the last row the counters return to 0 and
                // complete is reported, which also sets up the next scan.
                ConsiderR++;
                if(ConsiderR >= ScratchNumRotations)
                {
                    ConsiderR = 0;
                    ConsiderX++;
                    if(ConsiderX >= logic.GridWidth)
                    {
                        ConsiderX = 0;
                        ConsiderY++;
                        if(ConsiderY >= logic.GridHeight)
                        {
                            ConsiderX = ConsiderY = ConsiderR = 0;
                            complete = true;
                            return;
                        }
                    }
                }
            }
        }

        public override void Decide(Logic logic, ref int cursorX, ref int cursorY,
            out bool place, out bool rotateCW, out bool rotateCCW, out bool pass)
        {
            // Recomputed on each call from the current grid size.
            InvalidDist = logic.GridHeight + logic.GridWidth + 1;

            // The target is chosen on the first call and kept afterwards.
            if(Target == -1)
                Target = ChooseTarget(logic.NumPlayers);

            pass = false;
            rotateCW = false;
            rotateCCW = false;
            place = false;
            // While the scan is still running, the method returns with every output false, so the
            // AI does nothing this frame.
            if(!Decided)
            {
                MultiHarass(logic, Target, 2, ref Decision, out Decided);
                if(!Decided)
                    return;
            }

            // No placement scored, so the turn is passed; clearing Decided makes the next turn
            // start a fresh scan.
            if(!Decision.CanPlace)
            {
                Decided = false;
                pass = true;
                return;
            }
            else if(cursorX == Decision.X && cursorY == Decision.Y && Rotations == Decision.Rot)
            {
                // Cursor and rotation match the decision, so the piece is placed and the next turn
                // starts a fresh scan.
                Decided = false;
                place = true;
                return;
            }
            else
            {
                // The cursor jumps straight to the chosen cell instead of stepping toward it.
                if(cursorX != Decision.X)
                    cursorX = Decision.X;

                if(cursorY != Decision.Y)
                    cursorY = Decision.Y;

                if(Rotations < Decision.Rot)
                {
                    Rotations++;
                    // One rotation per frame; Harass counts rotations with RotatePiece(true, ...),
                    // the same counter-clockwise turn that this flag makes.
                    rotateCCW = true;
                }
            }
        }

        /// <summary>
        /// Collects every node cell not powered for the target's slot (target + 1), each with Dist
        /// preset to InvalidDist. The list passed in is replaced, not appended to.
        /// </summary>
        public void FindBlockableNodes(int[,] stateGrid, int[,] powerGrid, int target, ref List<EnemyNode> nodes)
        {
            nodes = new List<EnemyNode>();

            int gridWidth = stateGrid.GetLength(0);
            int gridHeight = stateGrid.GetLength(1);
            for (int x = 0; x < gridWidth; ++x)
            {
                for (int y = 0; y < gridHeight; ++y)
                {
                    if (Utilities.IsNode(stateGrid, x, y) && !Utilities.IsPowered(powerGrid, x, y, target + 1))
                    {
                        EnemyNode node = new EnemyNode();
                        node.X = x;
                        node.Y = y;
                        node.Dist = InvalidDist;
                        nodes.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Relaxes one neighbour during the wave search. Cells off the grid and other players'
        /// pieces act as walls. Nodes and the target's own pieces cost nothing: they take the
        /// source's distance and spread further at once through AccumulateDistance, so a whole
        /// connected group is reached in the same wave. Any other cell costs one step and is only
        /// queued in changed for the next wave.
        /// </summary>
        public void FloodFill(int[,] stateGrid, int[,] powerGrid, int srcX, int srcY, int destX, int destY, int target, ref int[,] distance, ref List<GridCell> changed, ref bool found)
        {
            if (destX < 0 || destY < 0 ||
                destX >= powerGrid.GetLength(0) || destY >= powerGrid.GetLength(1))
                return;

            if (Utilities.IsOtherPlayerPiece(stateGrid, destX, destY, target + 1))
                return;

            if (Utilities.IsNode(stateGrid, destX, destY) || Utilities.IsThisPlayerPiece(stateGrid, destX, destY, target + 1))
            {
                // The recursion ends because a cell is entered again only when its distance
                // strictly drops.
                if (distance[destX, destY] > distance[srcX, srcY])
                {
                    distance[destX, destY] = distance[srcX, srcY];
                    changed.Add(new GridCell(destX, destY));
                    AccumulateDistance(stateGrid, powerGrid, destX, destY, target, ref distance, ref changed, ref found);
                }

                // Checked even when the distance was not lowered, so touching an already reached
                // powered cell still ends the search.
                found |= Utilities.IsPowered(powerGrid, destX, destY, target + 1);
                return;
            }

            int newDist = distance[srcX, srcY] + 1;
            if (newDist < distance[destX, destY])
            {
                distance[destX, destY] = newDist;
                changed.Add(new GridCell(destX, destY));
            }
        }

        /// <summary>
        /// Offers the four orthogonal neighbours of (x, y) to FloodFill.
        /// </summary>
        public void AccumulateDistance(int[,] stateGrid, int[,] powerGrid, int x, int y, int target, ref int[,] distance, ref List<GridCell> changed, ref bool found)
        {
            FloodFill(stateGrid, powerGrid, x, y, x + 1, y, target, ref distance, ref changed, ref found);
            FloodFill(stateGrid, powerGrid, x, y, x - 1, y, target, ref distance, ref changed, ref found);
            FloodFill(stateGrid, powerGrid, x, y, x, y + 1, target, ref distance, ref changed, ref found);
            FloodFill(stateGrid, powerGrid, x, y, x, y - 1, target, ref distance, ref changed, ref found);
        }

        /// <summary>
        /// Walks back from (x, y) through neighbours whose distance is exactly one lower, adding
        /// node to pathGrid at each visited cell (creating the list on first use), until a cell at
        /// distance 1 is reached. Every matching neighbour is followed, so each such descending
        /// chain is recorded, not just one.
        /// </summary>
        public void MarkPath(int x, int y, int curDist, int[,] distance, bool[,] marked, EnemyNode node, ref List<EnemyNode>[,] pathGrid)
        {
            if(pathGrid[x,y] == null)
                pathGrid[x,y] = new List<EnemyNode>();

            if(!marked[x,y])
                pathGrid[x,y].Add(node);

            if (curDist == 1)
                return;

            int gridWidth = distance.GetLength(0);
            int gridHeight = distance.GetLength(1);

            if (x > 0 && !marked[x - 1, y] && distance[x - 1, y] == curDist - 1)
                MarkPath(x - 1, y, curDist - 1, distance, marked, node, ref pathGrid);

            if (x < gridWidth - 1 && !marked[x + 1, y] && distance[x + 1, y] == curDist - 1)
                MarkPath(x + 1, y, curDist - 1, distance, marked, node, ref pathGrid);

            if (y > 0 && !marked[x, y - 1] && distance[x, y - 1] == curDist - 1)
                MarkPath(x, y - 1, curDist - 1, distance, marked, node, ref pathGrid);

            if (y < gridHeight - 1 && !marked[x, y + 1] && distance[x, y + 1] == curDist - 1)
                MarkPath(x, y + 1, curDist - 1, distance, marked, node, ref pathGrid);
        }

        public void FillPathGrid(int curDist, int[,] distance, EnemyNode node, ref List<EnemyNode>[,] pathGrid)
        {
            int gridWidth = distance.GetLength(0);
            int gridHeight = distance.GetLength(1);
            bool[,] marked = new bool[gridWidth, gridHeight];

            for (int x = 0; x < gridWidth; ++x)
            {
                for (int y = 0; y < gridHeight; ++y)
                    marked[x, y] = false;
            }

            // Starts a back-walk from every cell at the final wave distance, so node is listed
            // under each cell of those chains.
            for (int x = 0; x < gridWidth; ++x)
            {
                for (int y = 0; y < gridHeight; ++y)
                {
                    if (distance[x, y] == curDist)
                        MarkPath(x, y, curDist, distance, marked, node, ref pathGrid);
                }
            }
        }

        /// <summary>
        /// Runs a breadth-first search in waves from the node, using two lists that swap roles by
        /// the parity of curDist: cells changed in one wave are expanded in the next. It returns
        /// the wave at which a powered cell of the target was touched, or -1 if the frontier
        /// empties first. Example: node, one empty cell, then a powered node in a row. Wave 1 gives
        /// the empty cell distance 1. Wave 2 reaches the powered node at zero cost and returns 2.
        /// </summary>
        public int FindShortestDistance(int[,] stateGrid, int[,] powerGrid, EnemyNode node, int target, bool fillPath, ref List<EnemyNode>[,] pathGrid)
        {
            int gridWidth = stateGrid.GetLength(0);
            int gridHeight = stateGrid.GetLength(1);
            int[,] distance = new int[gridWidth, gridHeight];
            int x, y;
            for (x = 0; x < gridWidth; ++x)
            {
                for (y = 0; y < gridHeight; ++y)
                    distance[x, y] = InvalidDist;
            }

            int curDist = 0;
            distance[node.X, node.Y] = 0;

            List<GridCell>[] changedCells = new List<GridCell>[2];
            changedCells[0] = new List<GridCell>(gridWidth * gridHeight);
            changedCells[1] = new List<GridCell>(gridWidth * gridHeight);
            // The start goes in list 1 because the first pass raises curDist to 1 and reads list
            // curDist % 2.
            changedCells[1].Add(new GridCell(node.X, node.Y));

            bool found = false;
            while (!found)
            {
                curDist++;
                int cur = curDist % 2;
                int next = (curDist + 1) % 2;

                if (changedCells[cur].Count == 0)
                    break;

                changedCells[next].Clear();
                foreach (GridCell cell in changedCells[cur])
                    AccumulateDistance(stateGrid, powerGrid, cell.X, cell.Y, target, ref distance, ref changedCells[next], ref found);
            }

            if (!found)
                return -1;

            // Initialize asks for fillPath and Harass re-measures with it off, so pathGrid keeps
            // the routes measured at the start of the scan.
            if(fillPath)
                FillPathGrid(curDist, distance, node, ref pathGrid);

            return curDist;           
        }

        /// <summary>
        /// Prepares a scan on copies of the grids. It finds the target's unpowered nodes, measures
        /// each one into a fresh pathGrid, and replaces the result with an empty one. It also
        /// counts the current piece's rotations, which sets the range of r for the scan.
        /// </summary>
        public void Initialize(Logic logic, int target, ref List<EnemyNode> nodes, ref List<EnemyNode>[,] pathGrid, ref PlaceResult result, ref int numRotations)
        {
            int[,] stateGrid = null;
            int[,] powerGrid = null;
            Utilities.GetGridCopies(logic, ref powerGrid, ref stateGrid);

            nodes = new List<EnemyNode>();
            FindBlockableNodes(stateGrid, powerGrid, target, ref nodes);

            pathGrid = new List<EnemyNode>[logic.GridWidth, logic.GridHeight];
            foreach (EnemyNode node in nodes)
                node.Dist = FindShortestDistance(stateGrid, powerGrid, node, target, true, ref pathGrid);

            result = new PlaceResult();

            int[] pieceX = null, pieceY = null;
            Utilities.GetPieceCopy(logic, ref pieceX, ref pieceY);
            numRotations = Utilities.GetNumRotations(pieceX, pieceY);
        }

        /// <summary>
        /// Scores one placement at (x, y) after r rotations, working on fresh grid copies so the
        /// live game grids are not changed. valid reports whether the piece fits; only fitting
        /// placements are scored.
        /// </summary>
        public void Harass(Logic logic, int target, List<EnemyNode>[,] pathGrid, int x, int y, int r, ref PlaceResult result, out bool valid)
        {
            int[,] stateGrid = null;
            int[,] powerGrid = null;
            int[] pieceX = null;
            int[] pieceY = null;

            valid = false;

            Utilities.GetGridCopies(logic, ref powerGrid, ref stateGrid);
            Utilities.GetPieceCopy(logic, ref pieceX, ref pieceY);

            for (int i = 0; i < r; ++i)
                Utilities.RotatePiece(true, ref pieceX, ref pieceY);

            if (!Utilities.CanPlacePiece(stateGrid, x, y, pieceX, pieceY))
                return;

            valid = true;

            int dummy = 0;
            // Placing with this AI's own slot makes the copied power grid reflect the new piece;
            // dummy takes an output that is not used here.
            Utilities.PlacePiece(logic, ref powerGrid, ref stateGrid, x, y, pieceX, pieceY, PlayerSlot, ref dummy);

            List<EnemyNode> nodes = new List<EnemyNode>();
            // Only nodes whose recorded routes cross a covered cell are re-measured. Contains
            // compares EnemyNode references, so each node is kept once.
            for (int i = 0; i < pieceX.Length; ++i)
            {
                int curX = x + pieceX[i];
                int curY = y + pieceY[i];

                if (pathGrid[curX, curY] != null)
                {
                    foreach (EnemyNode node in pathGrid[curX, curY])
                    {
                        if (!nodes.Contains(node))
                            nodes.Add(node);
                    }
                }
            }

            int blocked = 0;
            int pain = 0;

            foreach (EnemyNode node in nodes)
            {
                int newDist = FindShortestDistance(stateGrid, powerGrid, node, target, false, ref pathGrid);
                // FindShortestDistance returns -1 when no path exists: a node cut off from power
                // counts as blocked, a longer path as pain.
                if (node.Dist != -1 && newDist == -1)
                {
                    // A cut-off node counts as blocked only if it is powered, on the simulated
                    // grid, for a slot p + 1 with p other than Target or for this AI's own slot.
                    bool isElsePowered = false;
                    for (int p = 0; p < logic.NumPlayers; ++p)
                    {
                        if (p != Target || p + 1 == PlayerSlot)
                            isElsePowered |= Utilities.IsPowered(powerGrid, node.X, node.Y, p + 1);
                    }

                    if (isElsePowered)
                        blocked += 1;
                }
                else if (newDist != -1)
                    pain += (newDist - node.Dist);
            }

            // Beating the best on either score replaces it; the two are not weighed against each
            // other. Example: best pain 3, blocked 1; a candidate with pain 4, blocked 0 still
            // replaces it.
            if (pain > result.Pain || blocked > result.Blocked)
            {
                result.Blocked = blocked;
                result.Pain = pain;
                result.X = x;
                result.Y = y;
                result.Rot = r;
                result.CanPlace = true;
            }
        }
    }
}
