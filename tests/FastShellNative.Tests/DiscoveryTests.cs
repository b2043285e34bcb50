using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FastShellNative.Services;
using Xunit;

namespace FastShellNative.Tests
{
    // All of these bind 127.0.0.1:47601 to play the server, so they stay in one class and never run in parallel.
    public class DiscoveryTests
    {
        public DiscoveryTests()
        {
            Environment.SetEnvironmentVariable("FASTSHELL_DISCOVERY_ADDRESS", "127.0.0.1");
        }

        private static UdpClient BindServer() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 47601));

        // Lets the first silentQueries queries go unanswered, answers the next one with every reply
        // in turn, and returns that query's text.
        private static async Task<string> AnswerAsync(UdpClient server, int silentQueries, params string[] replies)
        {
            for (var i = 0; ; i++)
            {
                var query = await server.ReceiveAsync();
                if (i < silentQueries) continue;
                foreach (var reply in replies)
                    await server.SendAsync(Encoding.UTF8.GetBytes(reply), query.RemoteEndPoint);
                return Encoding.UTF8.GetString(query.Buffer);
            }
        }

        [Fact]
        public async Task DiscoverServerAsync_ReturnsTheUrlThatTheServerNames()
        {
            using var server = BindServer();
            var answered = AnswerAsync(server, 0, "{\"t\":\"fastshell-server\",\"port\":47650}");

            var url = await DiscoveryService.DiscoverServerAsync();

            Assert.Equal("http://127.0.0.1:47650", url);
            Assert.Equal("{\"t\":\"fastshell-discover\",\"v\":1}", await answered);
        }

        [Theory]
        // A reply without "port" names the default HTTP port.
        [InlineData(0, "http://127.0.0.1:47600", "{\"t\":\"fastshell-server\"}")]
        // A reply that is not JSON and one with another "t" are passed over.
        [InlineData(0, "http://127.0.0.1:5", "not json", "{\"t\":\"other\",\"port\":1}", "{\"t\":\"fastshell-server\",\"port\":5}")]
        // A server that answers only after the first burst is still found.
        [InlineData(1, "http://127.0.0.1:47600", "{\"t\":\"fastshell-server\",\"port\":47600}")]
        public async Task DiscoverServerAsync_TakesTheFirstGoodReply(int silentQueries, string expected, params string[] replies)
        {
            using var server = BindServer();
            _ = AnswerAsync(server, silentQueries, replies);

            Assert.Equal(expected, await DiscoveryService.DiscoverServerAsync(overallMs: 2000, intervalMs: 200));
        }

        [Fact]
        public async Task DiscoverServerAsync_NothingAnswers_ReturnsNullOnceOverallMsHasPassed()
        {
            using var server = BindServer();
            var sw = Stopwatch.StartNew();

            var url = await DiscoveryService.DiscoverServerAsync(overallMs: 1000, intervalMs: 200);

            Assert.Null(url);
            Assert.InRange(sw.ElapsedMilliseconds, 900, 5000);
        }
    }
}
