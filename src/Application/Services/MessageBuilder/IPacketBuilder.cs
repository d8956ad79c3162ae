/*
 * Converts payloads between the SDEB and mux packet forms, and reads the SDEB header from a
 * packet.
 */
using System.Collections.Immutable;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
	internal interface IPacketBuilder
	{
		byte[] ToMuxPacketPayload(ImmutableArray<byte> sdebPayload);
		byte[] ToSdebPacketPayload(ImmutableArray<byte> muxPayload, SdebHeader header);
		SdebHeader GetSdebHeader(ImmutableArray<byte> packet);
	}
}
