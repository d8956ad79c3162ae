/*
 * A single non-empty message exchanged with one AMC. On creation it is stamped with a fresh Guid
 * and, unless one is supplied, the current monotonic time.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Models
{
    internal sealed class Telegram
    {
        public Telegram(
            string amcId,
            ImmutableArray<byte> payload,
            Direction direction,
            MonotonicTimeStamp? timeStamp = null)
        {
            if (string.IsNullOrEmpty(amcId)) throw new ArgumentNullException(nameof(amcId));
            // A default, uninitialized ImmutableArray also fails here, since reading its Length
            // throws.
            if (payload.Length < 1) throw new ArgumentException("Payload must not be empty", nameof(payload));

            Id = Guid.NewGuid();
            AmcId = amcId;
            Payload = payload;
            TimeStamp = timeStamp ?? MonotonicTimeStamp.Now();
            Direction = direction;
        }

        public Guid Id { get; }

        public string AmcId { get; }

        public ImmutableArray<byte> Payload { get; }

        public MonotonicTimeStamp TimeStamp { get; }

        public Direction Direction { get; }

        public override string ToString()
        {
            // Reads the payload as ASCII text; bytes above 0x7F come out as '?'.
            return Encoding.ASCII.GetString(Payload.ToArray());
        }
    }
}
