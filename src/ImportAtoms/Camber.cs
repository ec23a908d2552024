/*
 * Compares a structural family instance's camber parameter, which holds text, with the camber
 * value from the XML element and records a before-and-after description. When the two differ, it
 * writes the XML value back as invariant-culture text; the base class makes sure Setup runs before
 * the write.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace CalreDex.ImportAtoms;

internal class Camber : ImportAtom
{
    private double set_camber_to;
    private string description = RevitRoundtrip.ElemCamberChanged;
    public Camber(Document revitDoc, DDXmlElement element, Element revit_element) : base(revitDoc, element, revit_element)
    {
    }

    protected override void Setup(out bool has_changed)
    {
        has_changed = false;

        // NaN marks an XML element with no camber, so there is nothing to compare or change.
        if (double.IsNaN(XmlElement.XmlCamber))
            return;
        if (Element is not FamilyInstance fInstance)
            return;
        var para = fInstance.get_Parameter(BuiltInParameter.STRUCTURAL_CAMBER);
        if (para != null)
        {
            set_camber_to = XmlElement.XmlCamber;
            // An empty or non-numeric parameter counts as zero camber.
            double.TryParse(para.AsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var old_camber);
            description = string.Format(RevitRoundtrip.ElemCamberChanged, old_camber.ToString(), set_camber_to.ToString());
            // The comparison is exact: a parsed 1.5 against an XML 1.5 is unchanged, while 0
            // against 0.25 counts as a change.
            has_changed = set_camber_to != old_camber;
        }
    }

    protected override string[] __ChangeDescription => new[] { description };

    public override bool MustBeUnPinned => false;

    protected override void __ModifyElement()
    {
        if (HasChanged())
        {
            var para = Element.get_Parameter(BuiltInParameter.STRUCTURAL_CAMBER);
            para.Set(set_camber_to.ToString(CultureInfo.InvariantCulture));
        }
    }
}
