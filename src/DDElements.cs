namespace CalreDex
{
    /// <summary>
    /// Field names of the connection-design project storage that the import writes and the export
    /// reads.
    /// </summary>
    internal static class DDElements
    {
        internal const string DDFabSetup = "DD_fsetup";
        internal const string DDJobSetup = "DD_jsetup";
    }
}
