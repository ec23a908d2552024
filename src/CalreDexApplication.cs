using Autodesk.Revit.UI;

namespace CalreDex
{
    /// <summary>
    /// Start-up class named in CalreDex.addin: sets up the ribbon and document events when Revit
    /// starts and removes the events when it shuts down.
    /// </summary>
    public class CalreDexApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return RevitSentry.Setup(application);
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            RevitSentry.Shutdown(application);
            return Result.Succeeded;
        }
    }
}
