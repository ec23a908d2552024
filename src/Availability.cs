using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalreDex
{
    /// <summary>
    /// The whole-project exports need an open project document (not a family).
    /// </summary>
    public class RevitExportAllAccessibilityCheck : IExternalCommandAvailability
    {
        public virtual bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDoc = applicationData.ActiveUIDocument;
            return uiDoc != null && !uiDoc.Document.IsFamilyDocument;
        }
    }

    /// <summary>
    /// The selection exports need an open project document and something selected.
    /// </summary>
    public class RevitExportSelectedAccessibilityCheck : RevitExportAllAccessibilityCheck
    {
        public override bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return base.IsCommandAvailable(applicationData, selectedCategories)
                && applicationData.ActiveUIDocument.Selection.GetElementIds().Count > 0;
        }
    }

    /// <summary>
    /// The import needs an open project document.
    /// </summary>
    public class RevitImportAccessibilityCheck : RevitExportAllAccessibilityCheck
    {
    }

    /// <summary>
    /// The material setup maps the families of the active project, so it needs an open project
    /// document.
    /// </summary>
    public class RevitMtrlSetupAccessibilityCheck : RevitExportAllAccessibilityCheck
    {
    }
}
