/*
 * Turns a human's pad input into the same move flags the base player fills in, one small step per
 * call. Arrow input moves the cursor at most one cell on each axis, kept inside the grid, and
 * buttons set place, rotate and pass. Because IsThreaded returns false, Decide runs as a normal
 * turn. Pad state carried between calls is reset at construction and at every new turn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Connexus
{
    class HumanPlayer : ConnexusPlayer
    {
        Utilities.PadState PreviousState;

        public override bool IsThreaded()
        {
            return false;
        }

        public HumanPlayer()
        {
            PreviousState.Reset();
            PreviousState.CursorSpeed = 0.1f;
        }

        public override void NewTurn(Logic logic)
        {
            PreviousState.Reset();
            PreviousState.CursorSpeed = 0.1f;
        }

        public override void Decide(Logic logic, ref int cursorX, ref int cursorY, out bool place,
                                    out bool rotateCW, out bool rotateCCW, out bool pass)
        {
            //Default values
            place = false; rotateCW = false; rotateCCW = false; pass = false;

            //In case the turn needs to be manually forced
            //which padid to use
            int whichPad = PlayerSlot;
            // Hotswap 2 always reads pad one. Hotswap 1 reads pad one only when no time limit is
            // in use. Any other value reads the pad matching PlayerSlot.
            if (DataCollector.Get().GetInt("Hotswap") == 2 || (DataCollector.Get().GetInt("Hotswap") == 1 && !Logic.Get().UsingTimeLimit))
            {
                whichPad = (int)PlayerIndex.One;
            }

            //Get inputs
            Utilities.CheckDirections(whichPad, out bool Left, out bool Right, out bool Up, out bool Down, ref PreviousState);
            // Each step is bounded: Left at cursorX 0 or Right at GridWidth - 1 does nothing, so
            // the cursor stays within the grid.
            if (Left && cursorX > 0)
                cursorX--;
            if (Right && cursorX < logic.GridWidth - 1)
                cursorX++;

            if (Up && cursorY > 0)
                cursorY--;
            if (Down && cursorY < logic.GridHeight - 1)
                cursorY++;

            Utilities.CheckButtons(whichPad, out place, out rotateCW, out rotateCCW, out pass, ref PreviousState);
        }
    }
}
