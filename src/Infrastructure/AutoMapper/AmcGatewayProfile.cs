/*
 * Registers the AutoMapper maps that turn wire payloads into gateway models and back, so callers
 * convert with a single Map call. Composite values are built in constructor callbacks that call
 * back into the mapper through ctx.Mapper. An endpoint payload maps its address and port as a
 * tuple to a DnsEndPoint. A configuration payload maps each key-type and key pair as a tuple to a
 * Credential. An upgrade payload maps its firmware string to a Stream. The tuple and string maps
 * at the bottom serve those nested calls and delegate to private helpers that validate input and
 * decode Base64.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security;
using AutoMapper;
using Ixdalin.AmcGateway.Contracts.Payloads;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Infrastructure.AutoMapper
{
    [ExcludeFromCodeCoverage]
    internal class AmcGatewayProfile : Profile
    {
        public AmcGatewayProfile()
        {
            // Address comes from the host name of the DnsEndPoint, so mapping back through the
            // (string, int) tuple map rebuilds an endpoint with the same host and port.
            CreateMap<AmcEndpoint, EndpointPayload>()
                .ForMember(d => d.AmcId, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.Address, o => o.MapFrom(s => s.DnsEndPoint.Host.ToString()))
                .ForMember(d => d.Port, o => o.MapFrom(s => s.DnsEndPoint.Port));

            CreateMap<EndpointPayload, AmcEndpoint>()
                .ConstructUsing((d, ctx) =>
                {
                    // This goes through the (string, int) map, so an empty address or a port
                    // outside 1 to 65535 throws here and no AmcEndpoint is built.
                    return new AmcEndpoint(d.AmcId, ctx.Mapper.Map<DnsEndPoint>((d.Address, d.Port)));
                });

            CreateMap<DeviceIdentifierPayload, string>()
                .ConstructUsing((d, ctx) => d.AmcId);

            // Either key can come back null when its value is missing or empty. A null current key
            // makes the resulting configuration report IsSmartSecRequested as false.
            CreateMap<ConfigurationPayload, AmcConfiguration>()
                .ConstructUsing((d, ctx) =>
                {
                    return new AmcConfiguration(
                        ctx.Mapper.Map<Credential>((d.CurrentKeyType, d.CurrentKey)),
                        ctx.Mapper.Map<Credential>((d.PreviousKeyType, d.PreviousKey)),
                        d.EnableLogging
                    );
                });

            // The master key reaches the constructor as decoded Base64 bytes, and malformed text
            // throws FormatException.
            CreateMap<MigrationConfigurationPayload, AmcMigrationConfiguration>()
                .ForCtorParam("masterKey", o => o.MapFrom(s => Convert.FromBase64String(s.Key)))
                .ForMember(d => d.MasterKey, o => o.Ignore()); // just used by the constructor

            // Only the firmware string is used, through the string-to-Stream map. Member mapping
            // is switched off so AutoMapper does not try to write into the finished stream.
            CreateMap<UpgradeConfigurationPayload, Stream>()
                .ConstructUsing((d, ctx) =>
                {
                    return ctx.Mapper.Map<Stream>(d.Firmware);
                })
                .ForAllMembers(d => d.Ignore());

            // Yields the raw provisioning key bytes; a malformed Key throws FormatException.
            CreateMap<ProvisionConfigurationPayload, byte[]>()
                .ConstructUsing((d, ctx) =>
                {
                    return Convert.FromBase64String(d.Key);
                });

            // Four credential maps cover a key type given as the enum or as a nullable int, and a
            // key given as Base64 text or raw bytes. The int forms are cast straight to
            // CredentialType without a range check. Ignoring all members stops AutoMapper from
            // copying tuple fields onto the Credential built in the callback.
            CreateMap<(CredentialType, string), Credential>()
                .ConstructUsing(d => CreateCredential(d.Item1, d.Item2))
                .ForAllMembers(d => d.Ignore());

            CreateMap<(CredentialType, byte[]), Credential>()
                .ConstructUsing(d => CreateCredential(d.Item1, d.Item2))
                .ForAllMembers(d => d.Ignore());

            CreateMap<(int?, byte[]), Credential>()
                .ConstructUsing(d => CreateCredential((CredentialType?)d.Item1, d.Item2))
                .ForAllMembers(d => d.Ignore());

            CreateMap<(int?, string), Credential>()
                .ConstructUsing(d => CreateCredential((CredentialType?)d.Item1, d.Item2))
                .ForAllMembers(d => d.Ignore());

            CreateMap<(string, int), DnsEndPoint>()
                .ConstructUsing(d => ToEndPoint(d.Item1, d.Item2))
                .ForAllMembers(d => d.Ignore());

            CreateMap<string, SecureString>().ConstructUsing(d => d.ToSecureString());

            CreateMap<string, Stream>()
                .ConstructUsing(d => DeserializeFirmware(d))
                .ForAllMembers(d => d.Ignore());
        }

        /// <summary>
        /// Rejects an empty host and any port outside 1 to 65535. For example, ("amc01", 0) throws
        /// ArgumentOutOfRangeException, while ("amc01", 443) yields a DnsEndPoint.
        /// </summary>
        private static DnsEndPoint ToEndPoint(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
                throw new ArgumentNullException(nameof(host));

            if (port < 1 || port > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException(nameof(port));

            return new DnsEndPoint(host, port);
        }

        /// <summary>
        /// A byte key produces a Credential only when both a type and at least one byte are
        /// present, so (CustomKey, empty array) and (null, bytes) both return null.
        /// </summary>
        private static Credential CreateCredential(CredentialType? type, byte[] key)
        {
            if (key == null || key.Length == 0 || !type.HasValue)
                return null;

            return new Credential(type.Value, key);
        }

        /// <summary>
        /// Unlike the byte overload, a missing type does not discard a text key; only null or empty
        /// text returns null. The text must be valid Base64, or FormatException is thrown.
        /// </summary>
        private static Credential CreateCredential(CredentialType? type, string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            // note: we fall back to type 0x02 for backwards compatibility.
            if (type.HasValue == false)
                type = CredentialType.CustomKey;

            var data = Convert.FromBase64String(key);
            return new Credential(type.Value, data);
        }

        private static Stream DeserializeFirmware(string content)
        {
            // The stream wraps the decoded array at position zero, so readers start at the first
            // firmware byte.
            var source = Convert.FromBase64String(content);
            return new MemoryStream(source);
        }
    }
}
