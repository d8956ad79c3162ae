/*
 * Checks that AmcControl serves two clients one after another while a TeleExchange client stays
 * connected, and that the main log opens with a byte order mark and a rule of 80 equals signs.
 */
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.AmcGateway.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task HostServesBothPipesAndOneControlClientAfterAnother()
        {
            await using var gateway = await GatewayHost.StartAsync();

            await using (var tele = await GatewayHost.ConnectAsync("TeleExchange"))
            {
                for (var client = 0; client < 2; client++)
                {
                    var answer = await GatewayHost.RequestAsync("GetKnownAmcs");
                    Assert.Empty(answer["result"]!);
                }
            }

            Assert.StartsWith("\uFEFF" + new string('=', 80), gateway.MainLog());
        }
    }
}
