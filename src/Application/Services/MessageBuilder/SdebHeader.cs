using System;
using System.Collections.Immutable;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
    /// <summary>
    /// The leading bytes of an SDEB packet, which the MUX payload to the device leaves out.
    /// </summary>
    internal sealed class SdebHeader
    {
        /// <summary>
        /// Number of header bytes in front of each SDEB packet.
        /// </summary>
        public const int Length = 4;

        public SdebHeader(ImmutableArray<byte> bytes)
        {
            if (bytes.IsDefault || bytes.Length != Length)
                throw new ArgumentException($"An SDEB header has {Length} bytes", nameof(bytes));

            Bytes = bytes;
        }

        public ImmutableArray<byte> Bytes { get; }
    }
}
