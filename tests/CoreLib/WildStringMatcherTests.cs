using System.Net;
using Seldevel.Alerts;
using Xunit;

namespace Tests.CoreLib
{
    public class WildStringMatcherTests
    {
        [Fact]
        public void MatchesAddressesAgainstTheMask()
        {
            var mask = new WildStringMatcher("10.0.*.?");
            Assert.True(mask.IsMatch(IPAddress.Parse("10.0.12.7")));
            Assert.False(mask.IsMatch(IPAddress.Parse("10.0.12.70")));
            Assert.False(mask.IsMatch(IPAddress.Parse("110.0.1.1")));
            Assert.True(WildStringMatcher.EverythingIsMatchingMatcher.IsMatch(IPAddress.Parse("192.168.1.1")));
        }
    }
}
