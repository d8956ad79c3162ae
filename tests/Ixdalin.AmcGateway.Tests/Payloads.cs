/*
 * Builds the inputs the gateway tests send: a fixed Base64 key, started Device instances, and
 * anonymous objects that JToken.FromObject turns into request params.
 */
using System;
using System.Text;
using AmcDevice;

namespace Ixdalin.AmcGateway.Tests
{
    internal static class Payloads
    {
        /// <summary>
        /// Encoded once and shared by every test that provisions a key or registers a keyed device.
        /// </summary>
        public static readonly string Key = Convert.ToBase64String(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        public static readonly string OtherKey = Convert.ToBase64String(new byte[32]);

        public static Device StartDevice(int firmware, int bootloader, bool bootloaderHidden = false)
        {
            var device = new Device(firmware, bootloader, bootloaderHidden);
            // Start is given 0, and the tests read the port to use back from Port.
            device.Start(0);
            return device;
        }

        public static object Endpoint(string amcId, int port, string address = "127.0.0.1") =>
            new { AmcId = amcId, Address = address, Port = port };

        /// <summary>
        /// Provision, Upgrade, Migration and NewAmc requests all take this shape: the endpoint plus
        /// a command-specific configuration.
        /// </summary>
        public static object WithConfiguration(string amcId, int port, object configuration) =>
            new { Endpoint = Endpoint(amcId, port), Configuration = configuration };

        /// <summary>
        /// A firmware image in the device stand-in's format, in Base64.
        /// </summary>
        public static string Image(string kind, int major, string payload, int? length = null) =>
            Convert.ToBase64String(Encoding.ASCII.GetBytes($"AMCIMG {kind} {major} {length ?? payload.Length}\n{payload}"));
    }
}
