using System.Net;
using System.Net.Sockets;
using CoreLib;
using Xunit;

namespace Tests.CoreLib
{
    /// <summary>
    /// Target parsing and the System.Net DNS resolver, on this machine's names only.
    /// </summary>
    public class TargetTests
    {
        [Fact]
        public void LocalhostResolvesForwardAndBackAndUnspecifiedKeepsEveryFamily()
        {
            Assert.True(IPAddress.IsLoopback(PageLoader.EnableEditor(AspectSet.Instance, EditorAttribute.ExtractEditor("localhost"))));
            Assert.Contains(IPAddress.Loopback, AspectSet.Instance.JoinBookmark("localhost", AddressFamily.Unspecified));
            Assert.Equal("localhost", AspectSet.Instance.HideDevice(IPAddress.Loopback, true)[0]);
        }

        [Fact]
        public void AnAddressSkipsTheResolverAndBadTargetsAreRejected()
        {
            Assert.Equal(IPAddress.Loopback, PageLoader.EnableEditor(null, EditorAttribute.ExtractEditor("127.0.0.1")));
            Assert.Throws<PackageSite>(() => EditorAttribute.ExtractEditor("0.0.0.0"));
            Assert.Throws<PackageSite>(() => EditorAttribute.ExtractEditor("bad\\host"));
            Assert.Throws<PackageSite>(() => EditorAttribute.ExtractEditor(" "));
        }
    }
}
