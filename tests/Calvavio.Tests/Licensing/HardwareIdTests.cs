/*
 * Checks that HardwareId.Get returns a non-empty value that stays the same across calls.
 */
using Calvavio.Licensing.Offline;

namespace Calvavio.Tests.Licensing;

public class HardwareIdTests
{
    [Fact]
    public void SameIdOnTwoCalls()
    {
        var first = HardwareId.Get();

        Assert.False(string.IsNullOrEmpty(first));
        Assert.Equal(first, HardwareId.Get());
    }
}
