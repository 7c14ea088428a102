using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Connexus
{
    /// <summary>
    /// Base player and the default computer player: it places the current piece, unrotated, at the
    /// first legal cell it finds, and passes when there is none.
    /// </summary>
    public class ConnexusPlayer
    {
        public int PlayerSlot;
        public PlayerReturn ThreadReturn;

        /// <summary>
        /// If this player wants to be handled by a thread instead of handled as a normal turn.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsThreaded()
        {
            // Defaults to true, so a subclass that does not override this is decided through the
            // parameterless Decide() using ThreadReturn.
            return true;
        }

        /// <summary>
        /// Called at the beginning of each turn.
        /// This function is guarenteed to have been completed before Decide() is called.
        /// </summary>
        public virtual void NewTurn(Logic logic)
        {

        }

        /// <summary>
        /// Returns what move the AI wants to play then exits.
        /// </summary>
        public virtual void Decide(Logic logic, ref int cursorX, ref int cursorY, out bool place,
                                            out bool rotateCW, out bool rotateCCW, out bool pass)
        {
            //Default values
            place = false; rotateCW = false; rotateCCW = false; pass = false;

            // We need to copy the grid so our functions
            // dont overwrite the actual grid.
            int[] tempPieceXCopy = null, tempPieceYCopy = null;
            // Legality is tested on copies of the piece offsets, so the scan cannot change the
            // piece the game holds.
            Utilities.GetPieceCopy(logic, ref tempPieceXCopy, ref tempPieceYCopy);

            // Finds the first place a piece can be placed
            bool hadLegalMove = false;
            // Columns are scanned outer and rows inner, so the chosen cell is the lowest x, then
            // the lowest y within that column.
            for (int x = 0; x < logic.GridWidth; x++)
            {
                for (int y = 0; y < logic.GridHeight; y++)
                {
                    if (Utilities.CanPlacePiece(logic, x, y, tempPieceXCopy, tempPieceYCopy))
                    {
                        cursorX = x;
                        cursorY = y;
                        hadLegalMove = true;
                        // This break leaves only the row loop; the check after it leaves the
                        // column loop.
                        break;
                    }
                }
                if (hadLegalMove)
                    break;
            }

            // Only placing or passing is ever requested; this player never asks for a rotation.
            if (hadLegalMove)
            {
                place = true;
                return;
            }

            // No possible moves
            pass = true;
        }

        // Called automatically if player is threaded
        public virtual void Decide()
        {
            // All inputs and outputs go through ThreadReturn, so ThreadReturn and its LogicRef
            // must be set before a threaded turn starts.
            Decide(ThreadReturn.LogicRef, ref ThreadReturn.CursorX, ref ThreadReturn.CursorY, out ThreadReturn.Place,
                                   out ThreadReturn.RotateCW, out ThreadReturn.RotateCCW, out ThreadReturn.Pass);
        }
    }
}
