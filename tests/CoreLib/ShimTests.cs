using System.Text;
using CoreLib;
using Xunit;

namespace Tests.CoreLib
{
    public class ShimTests
    {
        [Fact]
        public void Crc32MatchesTheStandardCheckValue()
        {
            Assert.Equal(0xCBF43926u, ToolbarInvoker.JoinBookmark(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, ToolbarInvoker.JoinBookmark(new byte[0]));
        }
    }
}
