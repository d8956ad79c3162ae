using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static Ixdalin.AmcGateway.Tests.Payloads;

namespace Ixdalin.AmcGateway.Tests
{
    public class AmcCommandTests
    {
        [Fact]
        public async Task NewAmcConnectsThroughTheDispatcherItsKeyAsksForAndIsListed()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var plain = StartDevice(48, 48);
            using var secure = StartDevice(50, 49);
            // The secure device must hold Key before NewAmc authenticates with CurrentKeyType 2
            // and that key; the plain device gets no Provision and no key.
            await GatewayHost.RequestAsync("Provision", WithConfiguration("secure", secure.Port, new { Key }));

            var answer = await GatewayHost.RequestAsync("NewAmc", WithConfiguration("plain", plain.Port, new { EnableLogging = false }));
            Assert.Equal("Connection established successfully", (string?)answer["result"]);
            answer = await GatewayHost.RequestAsync("NewAmc", WithConfiguration("secure", secure.Port, new { CurrentKeyType = 2, CurrentKey = Key }));
            Assert.Equal("Connection established successfully", (string?)answer["result"]);
            Assert.Contains("Creating pass-through telegram dispatcher", gateway.MainLog());
            Assert.Contains("Creating secure telegram dispatcher", gateway.MainLog());
            Assert.True(secure.IsHscSessionActive);

            // Sorting by AmcId keeps the check independent of the order in which the gateway lists
            // AMCs, so known[0] is always the plain device.
            var known = (await GatewayHost.RequestAsync("GetKnownAmcs"))["result"]!.OrderBy(x => (string?)x["AmcId"]).ToArray();
            Assert.Equal(new[] { "plain", "secure" }, known.Select(x => (string?)x["AmcId"]));
            Assert.Equal("127.0.0.1", (string?)known[0]["Address"]);
            Assert.Equal(plain.Port, (int)known[0]["Port"]!);
        }

        [Fact]
        public async Task NewAmcWithoutDeviceOrWithAKeyTheDeviceDoesNotHoldFails()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(50, 49);
            var port = device.Port;

            // There is no Provision here, so the device does not hold Key: the connection fails
            // and no HSC session stays open on the device.
            var answer = await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", port, new { CurrentKeyType = 2, CurrentKey = Key }));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);
            Assert.False(device.IsHscSessionActive);

            device.Dispose();
            // The port was saved before Dispose, so this request goes to an address where nothing
            // listens any more, and it fails with the same code.
            answer = await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", port, new { }));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);
        }

        [Fact]
        public async Task UpdateAmcReconnectsOnlyForANewKey()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(50, 49);
            await GatewayHost.RequestAsync("Provision", WithConfiguration("amc", device.Port, new { Key }));
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", device.Port, new { CurrentKeyType = 2, CurrentKey = Key }));
            // Counts the secure connections made so far; each reconnect adds one more of these log
            // lines.
            int Connections() => Regex.Matches(gateway.MainLog(), "Creating secure telegram dispatcher").Count;

            // Same key, and only EnableLogging changes: the configuration is updated but the count
            // stays at 1, so no new connection is made.
            var answer = await GatewayHost.RequestAsync("UpdateAmc", WithConfiguration("amc", device.Port, new { CurrentKeyType = 2, CurrentKey = Key, EnableLogging = true }));
            Assert.Null(answer["error"]);
            Assert.Contains("Updating configuration", gateway.MainLog());
            Assert.Equal(1, Connections());

            // The device holds the previous key, which the new connection falls back to.
            answer = await GatewayHost.RequestAsync("UpdateAmc", WithConfiguration("amc", device.Port, new { CurrentKey = OtherKey, PreviousKeyType = 2, PreviousKey = Key }));
            Assert.Null(answer["error"]);
            Assert.Equal(2, Connections());

            // An AmcId the gateway has not registered is refused.
            answer = await GatewayHost.RequestAsync("UpdateAmc", WithConfiguration("unknown", device.Port, new { }));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);

            // The endpoint of another AMC is refused, and both stay registered.
            using var other = StartDevice(48, 48);
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("other", other.Port, new { }));
            // Moving "amc" onto the port already registered for "other" fails, and the count that
            // follows shows neither entry was dropped.
            answer = await GatewayHost.RequestAsync("UpdateAmc", WithConfiguration("amc", other.Port, new { }));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);
            Assert.Equal(2, (await GatewayHost.RequestAsync("GetKnownAmcs"))["result"]!.Count());
        }

        [Fact]
        public async Task RemoveAmcForgetsItAndClosesItsSession()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(50, 49);
            await GatewayHost.RequestAsync("Provision", WithConfiguration("amc", device.Port, new { Key }));
            await GatewayHost.RequestAsync("NewAmc", WithConfiguration("amc", device.Port, new { CurrentKeyType = 2, CurrentKey = Key }));
            Assert.True(device.IsHscSessionActive);

            var answer = await GatewayHost.RequestAsync("RemoveAmc", new { AmcId = "amc" });

            Assert.Null(answer["error"]);
            Assert.Empty((await GatewayHost.RequestAsync("GetKnownAmcs"))["result"]!);
            // The session may reach the device as closed only after a delay, so this polls up to
            // 50 times 20 ms, about one second, before the final check.
            for (var i = 0; i < 50 && device.IsHscSessionActive; i++)
                await Task.Delay(20);
            Assert.False(device.IsHscSessionActive);
        }

        [Fact]
        public async Task ErrorsAreAnsweredAndThePipeStaysOpen()
        {
            await using var gateway = await GatewayHost.StartAsync();
            await using var control = await GatewayHost.ConnectAsync("AmcControl");

            // Uses the raw pipe so malformed lines can be sent. The three lines are not JSON, have
            // no method, and have no id, and each one is answered with -32700.
            await control.WriteLineAsync("this is no json");
            Assert.Contains("\"code\":-32700", await control.ReadLineAsync());
            await control.WriteLineAsync("{\"id\":\"1\"}");
            Assert.Contains("\"code\":-32700", await control.ReadLineAsync());
            await control.WriteLineAsync("{\"method\":\"GetKnownAmcs\"}");
            Assert.Contains("\"code\":-32700", await control.ReadLineAsync());

            // -32601 is the JSON-RPC code for a method the gateway does not offer.
            var answer = await control.RequestAsync("Reboot");
            Assert.Equal(-32601, (int)answer["error"]!["code"]!);

            answer = await control.RequestAsync("UpdateAmc", WithConfiguration("unknown", 4711, new { }));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);
            Assert.Contains("AMC not known", (string?)answer["error"]!["message"]);

            // A normal request after all these errors still gets a result, which shows the pipe
            // was kept open.
            answer = await control.RequestAsync("GetKnownAmcs");
            Assert.NotNull(answer["result"]);
        }
    }
}
