using CoreLib;
using Xunit;

namespace Tests.CoreLib
{
    public class MenuItemEventArgsTests
    {
        [Fact]
        public void TheShortImageExtensionGivesTheSameFormatAsTheLongOne()
        {
            Assert.Equal(MenuItemEventArgs.EnableEditor("scan.tiff"), MenuItemEventArgs.EnableEditor("scan.tif"));
            Assert.NotEqual(MenuItemEventArgs.EnableEditor("scan.wav"), MenuItemEventArgs.EnableEditor("scan.tif"));
        }
    }
}
