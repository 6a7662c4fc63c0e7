/*
 * A single numbered flag, SelfConfiguredMagneto, in a versioned contract.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMaghubProtocolConfiguredArgs
    {
        [Member(1)]
        bool SelfConfiguredMagneto { get; set; }
    }
}
