/*
 * Compares a structural instance's stud-count parameter, held as text, with the count from the XML
 * element, and writes the XML count as text when they differ. Elements that are not family
 * instances, or that lack the parameter, report no change.
 */
using Autodesk.Revit.DB;

namespace CalreDex.ImportAtoms;

internal class StudCount : ImportAtom
{
    private int set_studCount_to;
    private string description = RevitRoundtrip.ElemStudCountChanged;

    public StudCount(Document revitDoc, DDXmlElement element, Element revit_element) : base(revitDoc, element, revit_element)
    {
    }

    protected override void Setup(out bool has_changed)
    {
        has_changed = false;
        // int.MaxValue marks an XML element with no stud count, so nothing is compared.
        if (XmlElement.XmlStudCount == int.MaxValue)
            return;
        if (Element is not FamilyInstance fInstance)
            return;
        var para = fInstance.get_Parameter(BuiltInParameter.STRUCTURAL_NUMBER_OF_STUDS);
        if (para != null)
        {
            set_studCount_to = XmlElement.XmlStudCount;
            // An empty or non-numeric parameter counts as zero studs.
            int.TryParse(para.AsString(), out var old_studCount);
            description = string.Format(RevitRoundtrip.ElemStudCountChanged, old_studCount.ToString(), set_studCount_to.ToString());
            // For example, a blank parameter parses as 0, so an XML count of 12 reports a change
            // from 0 to 12.
            has_changed = set_studCount_to != old_studCount;
        }
    }

    protected override string[] __ChangeDescription => new[] { description };

    public override bool MustBeUnPinned => false;

    protected override void __ModifyElement()
    {
        if (HasChanged())
        {
            var para = Element.get_Parameter(BuiltInParameter.STRUCTURAL_NUMBER_OF_STUDS);
            para.Set(set_studCount_to.ToString());
        }
    }
}
