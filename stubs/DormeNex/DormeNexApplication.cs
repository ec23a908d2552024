// Stand-in of the connection-design add-in (DormeNex): the start-up class its manifest names.
using Autodesk.Revit.UI;

namespace DormeNex
{
    /// <summary>
    /// Loading the add-in is all the round trip needs: it finds RoundTripConnection among the
    /// loaded assemblies. There is no ribbon or event to set up.
    /// </summary>
    public class DormeNexApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
