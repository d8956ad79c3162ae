/*
 * Tests the TeleExchange pipe, where a line of the form id:Base64 goes to the device registered
 * under that id and the answer returns in the same form. Most tests start the host, register
 * devices with NewAmc, connect one TeleExchange client and write lines. They then check the lines
 * read back and the main or AMC log. The rest cover bad lines, a flood beyond the queue limit,
 * answers held for a reconnecting client until they expire, and removal of a device nobody
 * collects from. Shortened timeouts come in as settings to StartAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixdalin.AmcGateway.Tests.Payloads;

namespace Ixdalin.AmcGateway.Tests
{
    public class TelegramExchangeTests
    {
        // Every byte value, so that nothing is lost on the way.
        private static readonly string Telegram = Convert.ToBase64String(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray());

        [Fact]
        public async Task TelegramsReachTheDeviceAndItsAnswersComeBackUnchanged()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var plain = StartDevice(48, 48);
            using var secure = StartDevice(50, 49);
            // The key is provisioned on the device first, and NewAmc then registers the device
            // with that same key, so its telegrams take the keyed pipeline that the short line
            // below fails in.
            await GatewayHost.RequestAsync("Provision", WithConfiguration("secure", secure.Port, new { Key }));
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("plain", plain.Port, new { }));
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("secure", secure.Port, new { CurrentKeyType = 2, CurrentKey = Key, EnableLogging = true }));
            await using var tele = await GatewayHost.ConnectAsync("TeleExchange");

            // All 256 byte values come back unchanged behind the same id.
            await tele.WriteLineAsync("plain:" + Telegram);
            Assert.Equal("plain:" + Telegram, await tele.ReadLineAsync());

            // Shorter than the SDEB header: it fails in the pipeline, and the next goes on.
            await tele.WriteLineAsync("secure:AQI=");
            // Only one answer is read because the short telegram before this one yields none, only
            // an entry in the AMC log.
            await tele.WriteLineAsync("secure:" + Telegram);
            Assert.Equal("secure:" + Telegram, await tele.ReadLineAsync());
            Assert.Contains("Failed to process telegram", gateway.AmcLog());
        }

        [Fact]
        public async Task OnlyAnAmcWithLoggingLogsItsTelegramsInBothDirections()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var logged = StartDevice(48, 48);
            using var quiet = StartDevice(48, 48);
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("logged", logged.Port, new { EnableLogging = true }));
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("quiet", quiet.Port, new { }));
            await using var tele = await GatewayHost.ConnectAsync("TeleExchange");

            await tele.WriteLineAsync("quiet:cXVpZXQ=");
            // Each answer is read before the next write, so both round trips are finished before
            // the logs are read.
            await tele.ReadLineAsync();
            await tele.WriteLineAsync("logged:bG9nZ2VkIHRlbGVncmFt");
            await tele.ReadLineAsync();

            var log = gateway.AmcLog();
            // The payload shows in the log as text, once for each direction.
            Assert.Contains("LAC -> AMC: logged telegram", log);
            Assert.Contains("AMC -> LAC: logged telegram", log);
            Assert.Equal(new[] { $"127.0.0.1_{logged.Port}" }, System.IO.Directory.GetFiles(gateway.AmcLogDir).Select(f => System.IO.Path.GetFileName(f).Split('-')[0]));
        }

        [Fact]
        public async Task LinesThatDoNotParseOrNameNoAmcAreDropped()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(48, 48);
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", device.Port, new { }));
            await using var tele = await GatewayHost.ConnectAsync("TeleExchange");

            // The first line has no id:data form and the second names an id that was never
            // registered. Neither gets an answer, so the first read returns the third.
            await tele.WriteLineAsync("no telegram");
            await tele.WriteLineAsync("unknown:AQID");
            await tele.WriteLineAsync("amc:AQID");

            Assert.Equal("amc:AQID", await tele.ReadLineAsync());
            var log = gateway.MainLog();
            Assert.Contains("Failed to parse the data received from LAC process: 'no telegram'", log);
            Assert.Contains("The requested AMC (unknown) is not known.", log);

            // More than the pipeline queues at once: the rest is dropped, and the process stays connected.
            await tele.WriteLineAsync(string.Concat(Enumerable.Repeat("amc:AQID\n", 5000)));
            // The 5000 lines in one write exceed the limit of 1000. This loop drains whatever
            // answers come until two seconds pass with none, so the next read sees only the
            // following telegram's answer.
            while (await tele.ReadLineAsync(2) != null)
            {
            }
            // An answer after the flood shows the client stayed connected.
            await tele.WriteLineAsync("amc:BAUG");
            Assert.Equal("amc:BAUG", await tele.ReadLineAsync());
            Assert.Contains("Max. queue size (1000) exceeded", gateway.MainLog());
        }

        [Fact]
        public async Task AnAnswerWaitsForTheProcessEvenBeforeThePipeIsMade()
        {
            // Built but not started, so the controller has made no pipe yet.
            using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            // The controller comes from a host that was built but not started, so no pipe exists.
            // The wait must still block until the 500 ms token cancels it.
            var controller = host.Services.GetRequiredService<ITelegramController>();

            using var cts = new CancellationTokenSource(500);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => controller.WaitForConnectionAsync(cts.Token));
        }

        [Fact]
        public async Task AnAnswerWaitsForTheProcessUntilItExpires()
        {
            // This setting becomes an environment variable that the host reads at start, and
            // GatewayHost removes it on dispose.
            await using var gateway = await GatewayHost.StartAsync(("AmcGatewayOptions__TelegramExpireTimeout", "2"));
            using var device = StartDevice(48, 48);
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", device.Port, new { }));

            // Writes a telegram and disconnects before reading the answer, then waits, reconnects
            // and gives the held answer one second. ConnectWhenWaitingAsync waits for the server
            // to listen again, since the pipe is made anew for each client.
            async Task<string?> SendAndReconnectAsync(string telegram, int delay)
            {
                await using (var tele = await gateway.ConnectWhenWaitingAsync("TeleExchange"))
                {
                    await tele.WriteLineAsync(telegram);
                }
                await Task.Delay(delay);
                await using var reconnected = await gateway.ConnectWhenWaitingAsync("TeleExchange");
                return await reconnected.ReadLineAsync(1);
            }

            // With the timeout at 2, an answer held for 300 ms is delivered, while one held for
            // 2500 ms is dropped and the read returns null.
            Assert.Equal("amc:AQID", await SendAndReconnectAsync("amc:AQID", 300));
            Assert.Null(await SendAndReconnectAsync("amc:BAUG", 2500));
            Assert.Contains("Dropping expired telegram", gateway.AmcLog());
        }

        [Fact]
        public async Task AnAmcWhoseTelegramsNobodyPicksUpIsRemoved()
        {
            // With a timeout of 1, a two-second wait and no TeleExchange client, the registered
            // device collects nothing and is removed, so GetKnownAmcs then returns an empty list.
            await using var gateway = await GatewayHost.StartAsync(("AmcGatewayOptions__StaleDetectionTimeout", "1"));
            using var device = StartDevice(48, 48);
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", device.Port, new { }));

            await Task.Delay(2000);

            Assert.Empty((await GatewayHost.RequestAsync("GetKnownAmcs"))["result"]!);
            Assert.Contains("A stale AMC was detected", gateway.MainLog());
        }
    }
}
