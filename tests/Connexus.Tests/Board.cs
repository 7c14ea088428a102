using System;
using Microsoft.Xna.Framework;

namespace Connexus.Tests
{
    /// <summary>
    /// A player that makes the one move it is given, then waits.
    /// </summary>
    class ScriptedPlayer : ConnexusPlayer
    {
        public int X, Y;
        public bool Place, Pass;

        public override bool IsThreaded()
        {
            return false;
        }

        public override void Decide(Logic logic, ref int cursorX, ref int cursorY, out bool place,
                                    out bool rotateCW, out bool rotateCCW, out bool pass)
        {
            cursorX = X; cursorY = Y;
            place = Place; pass = Pass; rotateCW = rotateCCW = false;
            Place = Pass = false;
        }
    }

    /// <summary>
    /// Sets up rounds on the game's own Logic and plays moves through Logic.Update.
    /// </summary>
    static class Board
    {
        static double Time = 1000;

        /// <summary>
        /// An 11 x 11 board holding only the plus-shaped core at (5,5), with scripted players.
        /// </summary>
        public static Logic New()
        {
            DataCollector.Get().SetValue("EndCondition", 0);
            DataCollector.Get().SetValue("AIBattle", false);
            Logic logic = Logic.Get();
            logic.Load(new[] { "Size", "Players", "Nodes", "SuperNodes", "Core", "TimeLimit" },
                       new[] { "11", "2", "1", "0", "0", "0" });
            logic.Reset();
            logic.ClearGrid(Logic.EGridState.EMPTY);
            logic.Grid[5, 5] = logic.Grid[4, 5] = logic.Grid[6, 5] = logic.Grid[5, 4] = logic.Grid[5, 6] = Logic.EGridState.NODE_DIM;
            for (int i = 0; i < 2; i++)
            {
                PlayerManager.Get().PlayerControllers[i] = new ScriptedPlayer();
                PlayerManager.Get().PlayerControllers[i].PlayerSlot = i + 1;
            }
            return logic;
        }

        /// <summary>
        /// The player to move places a vertical line of five centred on (x, y).
        /// </summary>
        public static void Place(Logic logic, int x, int y)
        {
            GiveLine(logic);
            ScriptedPlayer player = (ScriptedPlayer)PlayerManager.Get().PlayerControllers[logic.CurrentTurn - 1];
            player.X = x; player.Y = y; player.Place = true;
            Step(logic);
        }

        /// <summary>
        /// The player to move is handed the vertical line of five.
        /// </summary>
        public static void GiveLine(Logic logic)
        {
            int[] px = null, py = null;
            logic.GetPiece(0, 0, ref px, ref py);
            px.CopyTo(logic.CurPieceX, 0);
            py.CopyTo(logic.CurPieceY, 0);
        }

        public static void Pass(Logic logic)
        {
            ((ScriptedPlayer)PlayerManager.Get().PlayerControllers[logic.CurrentTurn - 1]).Pass = true;
            Step(logic);
        }

        public static void Step(Logic logic)
        {
            Time += 0.05;
            logic.Update(new GameTime(TimeSpan.FromSeconds(Time), TimeSpan.FromSeconds(0.05)));
        }
    }
}
