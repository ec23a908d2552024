using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalreDex
{
    /// <summary>
    /// The whole-project exports need an open project document (not a family).
    /// </summary>
    public class RevitExportAllAccessibilityCheck : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDoc = applicationData.ActiveUIDocument;
            return uiDoc != null && !uiDoc.Document.IsFamilyDocument;
        }
    }

    /// <summary>
    /// The selection exports need an open project document and something selected.
    /// </summary>
    public class RevitExportSelectedAccessibilityCheck : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDoc = applicationData.ActiveUIDocument;
            return uiDoc != null && !uiDoc.Document.IsFamilyDocument && uiDoc.Selection.GetElementIds().Count > 0;
        }
    }

    /// <summary>
    /// The import needs an open project document.
    /// </summary>
    public class RevitImportAccessibilityCheck : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDoc = applicationData.ActiveUIDocument;
            return uiDoc != null && !uiDoc.Document.IsFamilyDocument;
        }
    }

    /// <summary>
    /// The material setup maps the families of the active project, so it needs an open project
    /// document.
    /// </summary>
    public class RevitMtrlSetupAccessibilityCheck : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDoc = applicationData.ActiveUIDocument;
            return uiDoc != null && !uiDoc.Document.IsFamilyDocument;
        }
    }
}
