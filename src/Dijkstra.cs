/*
 * Finds, on a grid, the cheapest chain of four-neighbour steps from a start cell to the first cell
 * powered for the set player slot, using Dijkstra's algorithm with a linear scan for the minimum.
 * Run fills the per-cell distance, done and predecessor arrays and leaves the cell it stopped on
 * in closestX/closestY. GetDist, both GetPath overloads and updateCosts only read that state, so
 * Run must be called before them.
 */
using System;

namespace Connexus
{
    class Dijkstra
    {
        /// <summary>
        /// Player slot whose own and powered cells cost nothing to enter, and whose powered cells
        /// end the search.
        /// </summary>
        private int PlayerSlot;

        public Dijkstra(int player)
        {
            PlayerSlot = player;
        }

        public void SetPlayer(int player)
        {
            PlayerSlot = player;
        }

        public int GetDist()
        {
            // Distance of the cell Run stopped on; when Run returned 1 this is the cost of
            // reaching the first powered cell.
            return this.dist[this.closestX, this.closestY];
        }

        /// <summary>
        /// Linear scan for the unfinished cell (done == -1) with the smallest distance; because the
        /// test is &lt;=, ties go to the last cell scanned, i.e. the largest x, then the largest y.
        /// The chosen cell is marked done so PathCost will not relax it again. If no unfinished
        /// cell is left, closestX/closestY keep their previous values.
        /// </summary>
        private static void ExtractMin( int Width, int Height, int[,] dist, ref int[,] done, ref int closestX, ref int closestY ){

                Int32 minDist = Int32.MaxValue;
                for(int a = 0; a < Width; a++){
                    for(int b=0; b < Height; b++){
                        if(done[a,b] == -1 && dist[a,b] <= minDist){
                            closestX = a;
                            closestY = b;
                            minDist = dist[a,b];
                        }
                    }
                }     
                done[closestX,closestY] = 1;
        }


        /// <summary>
        /// Relaxes one neighbour of the just-finished cell. It returns -1 for a cell off the grid
        /// or already finished, and otherwise returns the cost of entering it. When that cost
        /// improves the neighbour's distance, the finished cell becomes its predecessor. Run
        /// ignores the return value.
        /// </summary>
        private int PathCost(int[,] PowerGrid, int[,] Grid, int Width, int Height, int curX, int curY, int closeX, int closeY, ref int[,] dist, ref int[,] previousX, ref int[,] previousY, int[,] done){

            // check for edge conditions
            if(curX < 0 || curX > Width-1){
                return -1;
            }
            if(curY < 0 || curY > Height-1){
                return -1;
            }
            if(done[curX,curY] == 1){
                return -1;
            }

            // Any cell that is not empty, not this slot's piece and not powered for it costs half
            // of Int32.MaxValue, the same value Run uses for unreachable, so such cells are
            // extracted only after every cheaper cell.
            Int32 varCost = Int32.MaxValue / 2;

            if (Grid[curX, curY] == 0)
                varCost = 1;
            else if(Grid[curX, curY] == PlayerSlot)
                varCost = 0;
            else if (Utilities.IsPowered(PowerGrid, curX, curY, PlayerSlot))
                varCost = 0;


            // Strict <, so an equal-cost route keeps the earlier predecessor. Example: finished
            // cell at 3, empty neighbour at 10, so the neighbour becomes 4 with that predecessor.
            if(dist[closeX,closeY] + varCost < dist[curX,curY]){
                dist[curX,curY] = dist[closeX,closeY] + varCost;
                previousX[curX,curY] = closeX;
                previousY[curX,curY] = closeY;
            }
            return varCost;
        }

        public int Run( int[,] PowerGrid, int[,] Grid, int Width, int Height, int nodeX, int nodeY ){

            // Half of MaxValue lets an unreachable distance plus one step cost of up to the same
            // amount still fit in an int.
            const Int32 unreachable = Int32.MaxValue/2;
            // -1 marks both "no predecessor" and "not finished" in the arrays below; GetPath and
            // updateCosts stop or test on it.
            int previous = -1;

            closestX = nodeX;
            closestY = nodeY;

            // The arrays are reallocated on every call, so each Run is sized to the Width and
            // Height it is given.
            done = new int[Width, Height];
            dist = new int[Width, Height];
            previousX = new int[Width, Height];
            previousY = new int[Width, Height];

            for(int a = 0; a < Width; a++){
                for(int b = 0; b < Height; b++){
                    dist[a,b] = unreachable;
                    previousX[a,b] = previous;
                    previousY[a,b] = previous;
                    done[a,b] = previous;
                }
            }

            dist[nodeX,nodeY] = 0;
            // Width*Height iterations, one extraction per cell.
            for(int c = 0; c < Width; c++){
                for(int d = 0; d < Height; d++){

                    // The start cell alone has distance 0, so it is extracted first; if it is
                    // already powered, Run returns 1 with a path of zero steps.
                    Dijkstra.ExtractMin(Width, Height, dist, ref done, ref closestX, ref closestY);
                    //return 1 if found, otherwise return -1. set closestX and closestY to the found location. 
                    if(Utilities.IsPowered(PowerGrid, closestX, closestY, PlayerSlot))
                        return 1;
                    //look adjacent to the closest node left right up down and calculate the cost of moving there. 

                    PathCost(PowerGrid, Grid, Width, Height, closestX + 1, closestY,
                                      closestX, closestY, ref dist, ref previousX, ref previousY, done);
                    PathCost(PowerGrid, Grid, Width, Height, closestX - 1, closestY,
                                      closestX, closestY, ref dist, ref previousX, ref previousY, done);
                    PathCost(PowerGrid, Grid, Width, Height, closestX, closestY + 1,
                                      closestX, closestY, ref dist, ref previousX, ref previousY, done);
                    PathCost(PowerGrid, Grid, Width, Height, closestX, closestY - 1,
                                      closestX, closestY, ref dist, ref previousX, ref previousY, done);

                }
            }
            // Reached only when no extracted cell was powered; closestX/closestY then hold the
            // last cell finished.
            return -1;
        }

        /// <summary>
        /// Caller must supply arrays of at least Dist entries; walks predecessors back from the
        /// reached cell toward the start, and stops at the start.
        /// </summary>
        public void GetPath( ref int[] PathX, ref int[] PathY, int Dist)
        {
            int tempClosestX = closestX;
            int tempClosestY = closestY;

            // note, Run must have been called first. 
            for (int a = 0; a < Dist && previousX[tempClosestX, tempClosestY] != -1; a++){
                // Entries run from the reached cell's predecessor back toward the start; the
                // reached cell itself is never stored.
                PathX[a] = previousX[tempClosestX, tempClosestY];
                PathY[a] = previousY[tempClosestX, tempClosestY];
                tempClosestX = PathX[a];
                tempClosestY = PathY[a];
            }
        }

        /// <summary>
        /// First counts predecessor links from the reached cell, then allocates and copies them.
        /// Example: reached R, whose predecessor is A, whose predecessor is the start S, gives dist
        /// 2 and PathX/PathY = {A, S, 0}; the extra last entry keeps its default 0.
        /// </summary>
        public void GetPath(ref int[] PathX, ref int[] PathY)
        {
            // The steps back to the start are counted, since the cost is no length: zero-cost
            // steps make the path longer, and another player's piece costs half of MaxValue.
            int dist = 0;
            for (int x = closestX, y = closestY; previousX[x, y] != -1; dist++)
            {
                // The previous x is saved before y is overwritten, since both lookups must use the
                // old (x, y).
                int stepX = previousX[x, y];
                y = previousY[x, y];
                x = stepX;
            }

            int tempClosestX = closestX;
            int tempClosestY = closestY;

            // Length is the step count + 1.
            PathX = new int[dist + 1];
            PathY = new int[dist + 1];
            for (int a = 0; a < dist; a++)
            {
                PathX[a] = previousX[tempClosestX, tempClosestY];
                PathY[a] = previousY[tempClosestX, tempClosestY];
                tempClosestX = PathX[a];
                tempClosestY = PathY[a];
            }
        }

        /// <summary>
        /// Returns true as soon as any cell covered by the piece at (CurX, CurY) has a recorded
        /// predecessor, i.e. was relaxed during the last Run; the start and cells never relaxed
        /// hold -1. No bounds check is made, so every offset cell must lie inside the grid.
        /// </summary>
        public bool updateCosts(int[] pieceX, int[] pieceY, int CurX, int CurY, int[,] pwrGrid, int[,] Grid, int Width, int Height){
            int length = pieceX.Length;
            for(int n = 0; n < length; n++){
                if(previousX[CurX + pieceX[n],CurY + pieceY[n]] != -1 && previousY[CurX + pieceX[n],CurY +pieceY[n]] != -1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Predecessor coordinates per cell from the last Run, -1 where none.
        /// </summary>
        public int[,] previousX;
        public int[,] previousY;
        /// <summary>
        /// Cell the last Run stopped on; before the first extraction it is the start cell.
        /// </summary>
        public int closestX;
        public int closestY;

        private int[,] done;
        private int[,] dist;

    }
}
