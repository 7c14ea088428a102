using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Connexus
{
    /// <summary>
    /// The screen shown after a round: each player's name, score and wins so far, and the winner.
    /// </summary>
    public class Results
    {
        static Results Self = null;

        /// <summary>
        /// Seconds the results stay up; a button press ends them after MinimumTime.
        /// </summary>
        const double ShowTime = 8.0;
        const double MinimumTime = 1.0;

        GUIFrame ResultsFrame;
        double TimeShown;
        Utilities.PadState PreviousState;

        Results()
        {
        }

        public static Results Get()
        {
            if (Self == null)
                Self = new Results();
            return Self;
        }

        public void LoadContent(ContentManager content)
        {
            ResultsFrame = MenuManager.Get().GetFrame("ResultsFrame");
        }

        /// <summary>
        /// Called when a round ends, after Logic has counted its win.
        /// </summary>
        public void BeginResults()
        {
            Logic logic = Logic.Get();
            DataCollector data = DataCollector.Get();
            // An AI battle has already reset the board and started its count over when its last
            // round ends, so only the wins are shown for it.
            bool battle = data.GetBool("AIBattle");
            string text = battle ? "AI battle\n" : "Round " + data.GetInt("RoundCount") + " of " + data.GetInt("NumberOfRounds") + "\n";
            for (int i = 1; i <= logic.NumPlayers; ++i)
            {
                if (logic.Winner != i)
                    text += "<Dark>";
                text += PlayerManager.Get().PlayerName[i - 1] + ": ";
                if (!battle)
                    text += logic.GetScore(i) + " points, ";
                text += data.GetInt("PlayerWins" + i) + " wins\n";
            }
            if (!battle)
                text += logic.Winner == 0 ? "The round is a tie" : "Winner: " + PlayerManager.Get().PlayerName[logic.Winner - 1];

            ResultsFrame.DisplayText = text;
            TimeShown = 0;
            PreviousState.Reset();
        }

        /// <summary>
        /// Returns true once the results have been shown long enough, or a button cuts them short.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            TimeShown += gameTime.ElapsedGameTime.TotalSeconds;
            bool a, b, x, y;
            Utilities.CheckButtons(0, out a, out b, out x, out y, ref PreviousState);
            return TimeShown >= ShowTime || (TimeShown >= MinimumTime && (a || b || x || y));
        }

        public void Draw(GameTime gameTime)
        {
            ResultsFrame.Draw(gameTime);
        }

        /// <summary>
        /// Ends a series: the round count and win counts go back to 0.
        /// </summary>
        public void ResetResults()
        {
            DataCollector data = DataCollector.Get();
            data.SetValue("RoundCount", 0);
            for (int i = 1; i <= 4; ++i)
                data.SetValue("PlayerWins" + i, 0);
        }
    }
}
