using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    public class ConnDesignTests
    {
        [Fact]
        public void StartsWithTheConnectionDesignAddIn()
        {
            using (var s = new RevitSession("2022", "DormeNex.addin"))
            {
                Assert.Equal(Result.Succeeded, s.StartResult);
                Assert.True(RevitSentry.IsConnDesignInstalled);
            }
        }
    }
}
