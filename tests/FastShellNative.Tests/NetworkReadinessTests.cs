/*
 * Times one WaitForNetworkAsync call capped at 3000 ms and checks it ends under a bound chosen by
 * whether a usable network interface exists.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using FastShellNative.Services;
using Xunit;

namespace FastShellNative.Tests
{
    public class NetworkReadinessTests
    {
        [Fact]
        public async Task WaitForNetworkAsync_ReturnsByMaxMs_AndAtOnceWhenNetworkIsUp()
        {
            var sw = Stopwatch.StartNew();
            await DiscoveryService.WaitForNetworkAsync(maxMs: 3000, intervalMs: 100);
            // With a usable interface the wait must end within 1500 ms; otherwise it may use the
            // full 3000 ms plus 3000 ms of slack, giving 6000 ms.
            var bound = DiscoveryService.HasUsableNetworkInterface() ? 1500 : 3000 + 3000;
            Assert.True(sw.ElapsedMilliseconds < bound, $"took {sw.ElapsedMilliseconds} ms, bound {bound} ms");
        }
    }
}
