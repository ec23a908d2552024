/*
 * Matches the XML element's grade and grade attributes to a Revit material and sets the instance's
 * Structural Material parameter to it. Setup first searches the materials already on the instance,
 * then the whole document. If neither search finds one, the change is flagged and the material is
 * created only when the element is modified; otherwise the found id is kept in new_grade for
 * __ModifyElement.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CalreDex.ImportAtoms;

internal class Grade : ImportAtom
{
    private bool add_grade;
    private string description = RevitRoundtrip.ElemGradeChanged;
    private ElementId new_grade = ElementId.InvalidElementId;

    public Grade(Document revitDoc, DDXmlElement element, Element revit_element) : base(revitDoc, element, revit_element)
    {
    }

    protected override void Setup(out bool has_changed)
    {
        has_changed = false;
        if (Element is not FamilyInstance fInstance)
            return;
        var grade = StructuralMember.GetGrade(fInstance);
        // An instance with no grade shows as an empty string in the description.
        var cur_grade = grade != null ? grade.Name : string.Empty;
        var matIds = new List<Material>();
        foreach (var matId in fInstance.GetMaterialIds(false))
            if (fInstance.Document.GetElement(matId) is Material m)
                matIds.Add(m);
        var gradeId = StructuralMember.SearchForGrade(matIds, XmlElement.XmlGrade, XmlElement.XmlGradeAtribs);
        if (gradeId == null)
            gradeId = StructuralMember.SearchForGrade(fInstance.Document, XmlElement.XmlGrade, XmlElement.XmlGradeAtribs);
        if (gradeId == null)
        {
            description = string.Format(RevitRoundtrip.ElemGradeChanged, cur_grade, XmlElement.XmlGrade);
            has_changed = true;
            add_grade = true;
            return;
        }

        add_grade = false;
        new_grade = gradeId;
        // The parameter is found by its display name, and only the first parameter with that name
        // is checked and later set.
        foreach (Parameter para in fInstance.Parameters)
        {
            if (para.Definition.Name == "Structural Material")
            {
                // A found material that is already assigned leaves has_changed false and keeps the
                // default description.
                if (para.AsElementId() != gradeId)
                {
                    var new_grade_name = XmlElement.XmlGrade;
                    if (fInstance.Document.GetElement(gradeId) is Material mat) 
                        new_grade_name = mat.Name;

                    description = string.Format(RevitRoundtrip.ElemGradeChanged, cur_grade, new_grade_name);
                    has_changed = true;
                }
                break;
            }
        }
    }

    public override bool MustBeUnPinned => false;

    protected override string[] __ChangeDescription => new[] { description };

    protected override void __ModifyElement()
    {
        if (Element is not FamilyInstance fInstance)
            return;
        // The material is created here rather than in Setup, so checking for changes alone leaves
        // the document untouched.
        if (add_grade)
            new_grade = StructuralMember.AddGrade(RevitDocument, XmlElement.XmlGrade, XmlElement.XmlGradeAtribs, XmlElement.XmlIsMetricType);
        if (new_grade != null)
        {
            foreach (Parameter para in fInstance.Parameters)
            {
                if (para.Definition.Name == "Structural Material")
                {
                    if (para.AsElementId() != new_grade)
                        para.Set(new_grade);
                    break;
                }
            }
        }
    }
}
