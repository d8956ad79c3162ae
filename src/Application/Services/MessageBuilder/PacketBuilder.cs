using System;
using System.Collections.Immutable;
using System.Linq;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
    /// <summary>
    /// An SDEB packet is its header followed by the MUX payload.
    /// </summary>
    internal sealed class PacketBuilder : IPacketBuilder
    {
        /// <inheritdoc />
        public SdebHeader GetSdebHeader(ImmutableArray<byte> packet)
        {
            CheckLength(packet);

            return new SdebHeader(packet.Slice(0, SdebHeader.Length));
        }

        /// <inheritdoc />
        public byte[] ToMuxPacketPayload(ImmutableArray<byte> sdebPayload)
        {
            CheckLength(sdebPayload);

            return sdebPayload.Skip(SdebHeader.Length).ToArray();
        }

        /// <inheritdoc />
        public byte[] ToSdebPacketPayload(ImmutableArray<byte> muxPayload, SdebHeader header)
        {
            // Without a header (nothing was sent yet) there is nothing to put back in front.
            if (header == null)
            {
                return muxPayload.ToArray();
            }

            return header.Bytes.AddRange(muxPayload).ToArray();
        }

        private static void CheckLength(ImmutableArray<byte> packet)
        {
            if (packet.IsDefault || packet.Length < SdebHeader.Length)
                throw new ArgumentException($"An SDEB packet has at least {SdebHeader.Length} bytes", nameof(packet));
        }
    }
}
