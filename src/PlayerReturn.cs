namespace Connexus
{
    /// <summary>
    /// What a threaded player's decision hands back: the logic it reads and the move it wants.
    /// Fields, not properties, because Decide writes them through ref and out.
    /// </summary>
    public struct PlayerReturn
    {
        public Logic LogicRef;
        public int CursorX;
        public int CursorY;
        public bool Place;
        public bool RotateCW;
        public bool RotateCCW;
        public bool Pass;
    }
}
