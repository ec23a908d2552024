namespace CalreDex
{
    /// <summary>
    /// A family and the .rfa file it is loaded from, used to make new section sizes on import.
    /// </summary>
    internal class FamilyItem
    {
        internal FamilyItem(string familyName, string filename)
        {
            FamilyName = familyName;
            Filename = filename;
        }

        internal string FamilyName { get; }

        internal string Filename { get; }
    }
}
