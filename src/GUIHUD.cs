/*
 * Builds and draws the in-game HUD. Each Update rewrites the score frame's text with one line per
 * player and an optional turn timer, and Draw renders that frame and the controls frame.
 * Initialize must run first, since it looks both frames up by name from the menu manager.
 */
using Microsoft.Xna.Framework;

namespace Connexus
{
    public class GUIHUD
    {
        public void Initialize(MenuManager manager, Logic logic)
        {
            Manager = manager;
            GameLogic = logic;

            ScoreFrame = Manager.GetFrame("ScoreFrame");
            ControlsFrame = Manager.GetFrame("ControlsFrame");
        }

        public void Update(GameTime gameTime)
        {
            string scoreString = "";
            // Player numbers run 1..NumPlayers while PlayerName is indexed from 0, hence i - 1.
            for (int i = 1; i <= GameLogic.NumPlayers; ++i)
            {
                if (GameLogic.CurrentTurn != i)
                {
                    // Darken non-turn players
                    scoreString += "<Dark>";
                }
                scoreString += PlayerManager.Get().PlayerName[i - 1];
                scoreString += ": ";
                scoreString += GameLogic.GetScore(i).ToString();
                scoreString += "\n";
            }

            // No timer is shown while CurrentTurn is 0. Adding 0.99 before truncating rounds up
            // any fraction of at least 0.01: 2.3 s shows 3, 2.0 shows 2 and 0.005 shows 0.
            if (GameLogic.UsingTimeLimit && GameLogic.CurrentTurn != 0)
            {
                scoreString += "Time: ";
                scoreString += (int)(GameLogic.TimeLeft + 0.99f); // +.99f so that it doesn't display too quickly
            }

            ScoreFrame.DisplayText = scoreString;
        }

        public void Draw(GameTime gameTime)
        {
            ScoreFrame.Draw(gameTime);
            ControlsFrame.Draw(gameTime);
        }

        private MenuManager Manager;
        private Logic GameLogic;

        // UI Frames
        private GUIFrame ScoreFrame;
        private GUIFrame ControlsFrame;
    }
}
