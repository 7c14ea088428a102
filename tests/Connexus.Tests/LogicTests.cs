using System.Linq;
using Xunit;
using G = Connexus.Logic.EGridState;

namespace Connexus.Tests
{
    [Collection("Game")]
    public class LogicTests
    {
        [Fact]
        public void PieceIsRefusedOnATakenCell()
        {
            Logic logic = Board.New();
            logic.Grid[7, 7] = G.NODE_DIM;
            Board.Place(logic, 7, 5);
            Assert.Equal(G.EMPTY, logic.Grid[7, 5]);
            Assert.Equal(1, logic.CurrentTurn);
        }

        [Fact]
        public void PowerFlowsThroughOwnPiecesAndNodesButNotAnotherPlayers()
        {
            Logic logic = Board.New();
            logic.Grid[8, 7] = logic.Grid[8, 8] = G.NODE_DIM;
            Board.Place(logic, 7, 5);
            Assert.Equal(G.PLAYER1_LIT, logic.Grid[7, 3]);
            Assert.Equal(G.NODE_LIT, logic.Grid[8, 8]);
            // Two nodes reached; the five core cells are left out of the score.
            Assert.Equal(2, logic.GetScore(1));

            Board.Place(logic, 9, 5);
            Assert.Equal(G.PLAYER2_DIM, logic.Grid[9, 5]);
            Assert.Equal(0, logic.GetScore(2));
            Assert.Equal(1, logic.CurrentTurn);
        }

        [Fact]
        public void RoundEndsWhenEveryPlayerHasPassedWithTheWinnerOrATie()
        {
            Logic logic = Board.New();
            Board.Pass(logic);
            Board.Pass(logic);
            Assert.Equal(0, logic.CurrentTurn);
            Assert.Equal(0, logic.Winner);

            logic = Board.New();
            logic.Grid[8, 7] = G.NODE_DIM;
            Board.Place(logic, 7, 5);
            Board.Pass(logic);
            Assert.Equal(1, logic.CurrentTurn);
            Board.Pass(logic);
            Assert.Equal(0, logic.CurrentTurn);
            Assert.Equal(1, logic.Winner);
        }

        [Fact]
        public void RoundEndsWhenAScoreReachesTheScoreLimit()
        {
            Logic logic = Board.New();
            DataCollector.Get().SetValue("EndCondition", 1);
            DataCollector.Get().SetValue("ScoreLimit", 1);
            logic.Grid[8, 7] = G.NODE_DIM;
            Board.Place(logic, 7, 5);
            Assert.Equal(0, logic.CurrentTurn);
            Assert.Equal(1, logic.Winner);
            DataCollector.Get().ResetData();
        }

        [Fact]
        public void SuperNodeNextToThePowerIsPickedUpAndOwedAsANodePlacement()
        {
            Logic logic = Board.New();
            logic.Grid[8, 5] = G.SUPER_NODE;
            Board.Place(logic, 7, 5);
            Assert.Equal(G.EMPTY, logic.Grid[8, 5]);
            Assert.True(logic.SuperCursor);
            Assert.Equal(1, logic.CurrentTurn);

            Board.Place(logic, 2, 2);
            Assert.Equal(G.NODE_DIM, logic.Grid[2, 2]);
            Assert.False(logic.SuperCursor);
            Assert.Equal(2, logic.CurrentTurn);
        }

        [Fact]
        public void DijkstraPathWalksBackToTheStartAndNoFurther()
        {
            // One row: the start, two of player 2's pieces, then a cell powered for player 2.
            int[,] grid = { { 0 }, { 2 }, { 2 }, { 8 } };
            int[,] power = { { 0 }, { 0 }, { 0 }, { 4 } };
            Dijkstra search = new Dijkstra(2);
            int[] pathX = null, pathY = null;
            Assert.Equal(1, search.Run(power, grid, 4, 1, 0, 0));
            search.GetPath(ref pathX, ref pathY);
            Assert.Equal(new[] { 2, 1, 0 }, pathX.Take(3));

            // Behind player 1's pieces the power is reached with no step to walk back.
            grid[1, 0] = grid[2, 0] = 1;
            Assert.Equal(1, search.Run(power, grid, 4, 1, 0, 0));
            search.GetPath(ref pathX, ref pathY);
            Assert.Single(pathX);
        }

        static int Count(Logic logic, G state)
        {
            return logic.Grid.Cast<G>().Count(g => g == state);
        }

        [Fact]
        public void SetParamAndLoadChangeTheBoardAtTheNextReset()
        {
            Logic logic = Board.New();
            foreach (string param in new[] { "Size:15", "Players:3", "NodeCount:7", "SuperNodeCount:2", "CoreStyle:1", "TimeLimit:10" })
                logic.SetParam(param);
            Assert.Equal(11, logic.GridWidth);
            logic.Reset();
            Assert.Equal(15, logic.GridWidth);
            Assert.Equal(3, logic.NumPlayers);
            Assert.Equal(2, logic.CoreCount);
            // Reset powers the core, so its cells are lit and the scattered nodes dim.
            Assert.Equal(10, Count(logic, G.NODE_LIT));
            Assert.Equal(7, Count(logic, G.NODE_DIM));
            Assert.Equal(2, Count(logic, G.SUPER_NODE));
            Assert.True(logic.UsingTimeLimit);

            logic.Load(new[] { "Size", "Players", "Nodes", "SuperNodes", "Core", "TimeLimit" }, new[] { "5", "2", "3", "0", "0", "0" });
            logic.Reset();
            Assert.Equal(9, logic.GridWidth);
            Assert.Equal(2, logic.NumPlayers);
            Assert.Equal(1, logic.CoreCount);
            Assert.Equal(5, Count(logic, G.NODE_LIT));
            Assert.Equal(3, Count(logic, G.NODE_DIM));
            Assert.False(logic.UsingTimeLimit);

            // Two cores on the smallest board leave only the top and bottom rows for nodes.
            logic.Load(new[] { "Core", "Nodes" }, new[] { "1", "25" });
            logic.Reset();
            Assert.Equal(18, Count(logic, G.NODE_DIM));
        }
    }
}
