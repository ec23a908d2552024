using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartsAndListsItsButtons()
        {
            using (var s = new RevitSession())
            {
                Assert.Equal(Result.Succeeded, s.StartResult);
                var names = s.Host.Buttons().Select(b => b.Name).ToList();
                Assert.Contains("ExportAllToSDS2", names);
            }
        }
    }
}
