using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CalreDex.ImportAtoms;

/// <summary>
/// Sets the beam bend direction angle from the XML rotation, in radians.
/// </summary>
internal class Rotation : ImportAtom
{
    private double set_rotation_to;
    private string description = RevitRoundtrip.ElemRotationChanged;
    public Rotation(Document revitDoc, DDXmlElement element, Element revit_element) : base(revitDoc, element, revit_element)
    {
    }

    protected override void Setup(out bool has_changed)
    {
        if (Element is not FamilyInstance fInstance)
        {
            has_changed = false;
            return;
        }

        has_changed = false;

        var para = fInstance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        // Columns show the XML rotation turned by pi in the description only; it does not affect
        // the value that is set.
        var newXmlRotation = fInstance.StructuralType == StructuralType.Column ? XmlElement.XmlRotation + Math.PI : XmlElement.XmlRotation;

        if (para != null)
        {
            var xmlRotation = XmlElement.XmlRotation;

            //    If type Rotation != 0 or Rotation > .001 rad: have to compare elem beamDirection to SDS-2 to get new_rotation
            if (Math.Abs(XmlElement.XmlRotation) > 0.001 || XmlElement.XmlRollType != RollType.Rotation0)
            {
                var curBeamRotation = para.AsDouble(); // beam Param ranges 0 to 360
                var curMemberRotation = StructuralMember.GetRotation(fInstance); // Member ranges -180 to +180
                var rotationChange = curMemberRotation - curBeamRotation; //because it's rotation of the beam_dir param that matters
                xmlRotation -= rotationChange;
            }

            if (XmlElement.XmlIsMirrored)
            {
                // Flipping happens here in Setup, so the model is changed even before
                // ModifyElement and the rotation is reset to zero.
                fInstance.flipFacing();
                xmlRotation = 0;
            }

            // The difference is taken before the sign flip for swapped members, so the flip alone
            // never marks a change.
            var diffInRotation = para.AsDouble() - xmlRotation;
            if (StructuralMember.IsSDS2Swapped(fInstance))
                xmlRotation *= -1;
            set_rotation_to = xmlRotation;
            description = string.Format(RevitRoundtrip.ElemRotationChanged, (para.AsDouble() * 180.0 / Math.PI).ToString(),
                (newXmlRotation * 180.0 / Math.PI).ToString());
            // Differences of whole turns are ignored by the remainder; example: 2*pi+0.005 and
            // 2*pi-0.005 leave 0.005 and -0.005, under the 0.01 limit.
            if (Math.Abs(Math.IEEERemainder(diffInRotation, Math.PI * 2.0)) > 0.01)
                has_changed = true;
        }
    }

    protected override string[] __ChangeDescription => new[] { description };

    protected override void __ModifyElement()
    {
        if (HasChanged())
        {
            var para = Element.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
            para.Set(set_rotation_to);
        }
    }

    public override bool MustBeUnPinned => true;
}
