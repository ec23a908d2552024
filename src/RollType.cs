namespace CalreDex
{
    /// <summary>
    /// The roll of a curved member from the transfer file's WorkPoint/RollType; Rotation0 when the
    /// file gives none.
    /// </summary>
    internal enum RollType
    {
        Rotation0,
        Strong,
        Weak
    }
}
