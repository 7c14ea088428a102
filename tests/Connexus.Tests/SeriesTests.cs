using Xunit;
using G = Connexus.Logic.EGridState;

namespace Connexus.Tests
{
    [Collection("Game")]
    public class SeriesTests
    {
        readonly GameFixture Fixture;

        public SeriesTests(GameFixture fixture)
        {
            Fixture = fixture;
        }

        static string ResultsText()
        {
            Results.Get().BeginResults();
            return MenuManager.Get().GetFrame("ResultsFrame").DisplayText;
        }

        [Fact]
        public void RoundWinnerAndTieReachTheResults()
        {
            Logic logic = Board.New();
            logic.Grid[8, 7] = G.NODE_DIM;
            Board.Place(logic, 7, 5);
            Board.Pass(logic);
            Board.Pass(logic);
            string name = PlayerManager.Get().PlayerName[0];
            Assert.Contains(name + ": 1 points", ResultsText());
            Assert.Contains("Winner: " + name, ResultsText());

            logic = Board.New();
            Board.Pass(logic);
            Board.Pass(logic);
            Assert.Contains("tie", ResultsText());
        }

        [Fact]
        public void SeriesOfTwoRoundsRotatesTheFirstPlayerThenEndsInTheMainMenuWithCountsCleared()
        {
            Board.New();
            DataCollector data = DataCollector.Get();
            data.SetValue("NumberOfRounds", 2);
            data.SetValue("RoundCount", 1);
            data.SetValue("PlayerWins1", 1);
            MainGame.GameState = MainGame.EGameState.RESULTS;
            Results.Get().BeginResults();
            Fixture.Game.Step(10);
            Assert.Equal(MainGame.EGameState.PLAYING, MainGame.GameState);
            Assert.Equal(2, Logic.Get().CurrentTurn);

            data.Increment("RoundCount");
            MainGame.GameState = MainGame.EGameState.RESULTS;
            Results.Get().BeginResults();
            Fixture.Game.Step(10);
            Assert.Equal(MainGame.EGameState.MAIN_MENU, MainGame.GameState);
            Assert.Equal(0, data.GetInt("RoundCount"));
            Assert.Equal(0, data.GetInt("PlayerWins1"));
            data.ResetData();
        }

        [Fact]
        public void SinglePlayerMenuStartsARoundAgainstTheComputer()
        {
            Fixture.Game.Select(MenuManager.Get().GetMenu("SinglePlayerMenu").Items[0]);
            Assert.Equal(MainGame.EGameState.PLAYING, MainGame.GameState);
            Assert.IsType<RenlevanAI>(PlayerManager.Get().PlayerControllers[1]);
            Assert.Equal(2, Logic.Get().NumPlayers);
            Assert.True(Logic.Get().IsActive());
            MainGame.GameState = MainGame.EGameState.MAIN_MENU;
        }

        [Fact]
        public void AIBattlePlaysItsRoundsWithSoundOffAndCountsTheWins()
        {
            Fixture.Game.Select(MenuManager.Get().GetMenu("MainMenu").Items.Find(i => i.Actions[0] == "AIBattle"));
            Assert.Equal(MainGame.EGameState.PLAYER_SELECT, MainGame.GameState);
            Assert.False(DataCollector.Get().GetBool("SoundEnabled"));

            Logic logic = Logic.Get();
            logic.Load(new[] { "Size", "Players", "Nodes", "SuperNodes", "Core", "TimeLimit" }, new[] { "9", "2", "3", "0", "0", "0" });
            PlayerManager.Get().SetPlayerType(1, "ConnexusPlayer");
            PlayerManager.Get().SetPlayerType(2, "ConnexusPlayer");
            DataCollector.Get().SetValue("NumberOfRounds", 2);
            logic.Reset();
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (logic.IsActive() && clock.Elapsed.TotalSeconds < 60)
                Board.Step(logic);

            DataCollector data = DataCollector.Get();
            Assert.False(logic.IsActive());
            Assert.Equal(0, data.GetInt("RoundCount"));
            Assert.Equal(2, data.GetInt("PlayerWins0") + data.GetInt("PlayerWins1") + data.GetInt("PlayerWins2"));
            MainGame.GameState = MainGame.EGameState.MAIN_MENU;
            data.ResetData();
        }
    }
}
