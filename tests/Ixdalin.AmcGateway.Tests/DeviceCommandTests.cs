/*
 * Runs the gateway's device commands end to end. Most tests start the real host and a local Device
 * on a loopback port, then send GetStatus, Provision, Upgrade or Migration over a new AmcControl
 * connection through GatewayHost.RequestAsync. Results are checked in three places: the JSON
 * answer, the Device's own firmware and bootloader versions, and the host's main log. StatusAsync
 * and Error split the two answer shapes: a result object on success, and an error object carrying
 * a message on failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixdalin.AmcGateway.Tests.Payloads;

namespace Ixdalin.AmcGateway.Tests
{
    public class DeviceCommandTests
    {
        /// <summary>
        /// If the answer carries an error, result is null and reading a flag from it throws,
        /// because the null-forgiving marks check nothing. A failed status call therefore ends the
        /// test with an exception instead of returning a tuple.
        /// </summary>
        private static async Task<(bool SupportsDtls, bool IsProvisioned)> StatusAsync(int port)
        {
            var result = (await GatewayHost.RequestAsync("GetStatus", Endpoint("amc", port)))["result"]!;
            return ((bool)result["SupportsDTLS"]!, (bool)result["IsProvisioned"]!);
        }

        /// <summary>
        /// The ?. chain makes this null for an answer with no error object, which is how the tests
        /// tell success from failure.
        /// </summary>
        private static string? Error(JObject answer) => (string?)answer["error"]?["message"];

        [Fact]
        public async Task GetStatusTellsHowTheDeviceStandsAndFailsWithoutDevice()
        {
            // Disposing through await using stops the host, clears its environment settings and
            // deletes its log folder.
            await using var gateway = await GatewayHost.StartAsync();
            // At firmware 48 and bootloader 48 the device reports neither DTLS nor a key. The
            // inner using disposes it before the second device starts.
            using (var classic = StartDevice(48, 48))
            {
                Assert.Equal((false, false), await StatusAsync(classic.Port));
            }
            // At firmware 50 DTLS is reported, but no key has been enrolled yet.
            using var device = StartDevice(50, 49);
            Assert.Equal((true, false), await StatusAsync(device.Port));

            // Once the device is disposed its port has no listener, and the answer is error code
            // -32500 instead of a result.
            device.Dispose();
            var answer = await GatewayHost.RequestAsync("GetStatus", Endpoint("amc", device.Port));
            Assert.Equal(-32500, (int)answer["error"]!["code"]!);
        }

        [Fact]
        public async Task GetStatusOfADeviceThatDoesNotAnswerFailsToReachIt()
        {
            await using var gateway = await GatewayHost.StartAsync();
            // This listener takes a free loopback port and never writes, so the gateway reaches a
            // socket that gives no answer.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var answer = await GatewayHost.RequestAsync("GetStatus", Endpoint("amc", ((IPEndPoint)silent.LocalEndpoint).Port));
                Assert.Equal("Failed to reach AMC", Error(answer));
            }
            finally
            {
                // It is stopped in finally so the port is released even when the assertion throws.
                silent.Stop();
            }
        }

        [Fact]
        public async Task ProvisionEnrollsTheKeyOnce()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(50, 49);
            // The same request is sent twice: first to enroll the key, then to show that a second
            // Provision on a provisioned device returns an error.
            var provision = WithConfiguration("amc", device.Port, new { Key });

            var answer = await GatewayHost.RequestAsync("Provision", provision);

            Assert.Equal("Key provisioned successfully", (string?)answer["result"]);
            Assert.Equal((true, true), await StatusAsync(device.Port));
            Assert.NotNull(Error(await GatewayHost.RequestAsync("Provision", provision)));
        }

        [Fact]
        public async Task ProvisionOfADeviceWithoutSmartSecFails()
        {
            await using var gateway = await GatewayHost.StartAsync();
            // With firmware 48 no DTLS is reported, so enrollment is refused with a message naming
            // SmartSec.
            using var device = StartDevice(48, 48);

            var answer = await GatewayHost.RequestAsync("Provision", WithConfiguration("amc", device.Port, new { Key }));

            Assert.Contains("SmartSec not supported", Error(answer));
        }

        [Fact]
        public async Task UpgradeColdStartsInstallsTheIntermediateBootloaderThenTheImage()
        {
            await using var gateway = await GatewayHost.StartAsync();
            // With the bootloader hidden, the test expects a cold start and an intermediate
            // bootloader before the image. Afterwards the bootloader reads 49 and the firmware
            // reads 51, the major number in the image header.
            using var device = StartDevice(48, 48, bootloaderHidden: true);

            var answer = await GatewayHost.RequestAsync("Upgrade", WithConfiguration("amc", device.Port, new { Firmware = Image("FW", 51, "new firmware") }));

            Assert.Equal("AMC upgraded successfully", (string?)answer["result"]);
            Assert.Equal(51, device.FirmwareVersion);
            Assert.Equal(49, device.BootloaderVersion);
            // Each step only has to appear somewhere in the main log, not in a given order, and
            // the transfer must reach 100%.
            var log = gateway.MainLog();
            Assert.Contains("Running cold start command", log);
            Assert.Contains("Intermediate bootloader upgrade completed", log);
            Assert.Contains("Stage: \"Transfer\", Progress: 100%", log);
        }

        [Fact]
        public async Task UpgradeWithAnImageTheDeviceRefusesFails()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(48, 49);

            // The header is written as "AMCIMG FW 49 100" but the payload has only 9 characters.
            // The device rejects the image and stays at 48.
            var answer = await GatewayHost.RequestAsync("Upgrade", WithConfiguration("amc", device.Port, new { Firmware = Image("FW", 49, "cut short", length: 100) }));

            Assert.Contains("image is not valid", Error(answer));
            Assert.Equal(48, device.FirmwareVersion);
        }

        [Fact]
        public async Task MigrationUpgradesAndEnrollsTheKeyOnlyWithoutSmartSec()
        {
            await using var gateway = await GatewayHost.StartAsync();
            using var device = StartDevice(48, 49);
            // One request carries both key and image, and it takes the device from 48/49 to
            // firmware 50 with DTLS and a key.
            var migration = WithConfiguration("amc", device.Port, new { Key, Firmware = Image("FW", 50, "smartsec firmware") });

            var answer = await GatewayHost.RequestAsync("Migration", migration);

            Assert.Equal("AMC migrated successfully", (string?)answer["result"]);
            Assert.Equal((true, true), await StatusAsync(device.Port));

            // A second migration with image 52 is answered as already migrated and firmware stays
            // 50, so neither the upgrade nor the enrollment repeats.
            answer = await GatewayHost.RequestAsync("Migration", WithConfiguration("amc", device.Port, new { Key, Firmware = Image("FW", 52, "newer firmware") }));
            Assert.Equal("AMC already migrated", (string?)answer["result"]);
            Assert.Equal(50, device.FirmwareVersion);
        }
    }
}
