/*
 * Identifies an AMC by an id and a DNS host and port, and refuses to exist without both. Equality
 * and hashing use the id plus the equality of DnsEndPoint, which compares host, port and address
 * family.
 */
using System;
using System.Net;

namespace Ixdalin.AmcGateway.Models
{
    internal sealed class AmcEndpoint : IEquatable<AmcEndpoint>
    {
        public AmcEndpoint(string id, DnsEndPoint endpoint)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));

            Id = id;
            DnsEndPoint = endpoint;
        }

        public string Id { get; }

        public DnsEndPoint DnsEndPoint { get; }

        public override string ToString()
        {
            // The display form is host:port in upper case, so host amc01 with port 4000 gives
            // AMC01:4000. The id is not shown.
            return string.Format("{0}:{1}", this.DnsEndPoint.Host, DnsEndPoint.Port).ToUpper();
        }

        public bool Equals(AmcEndpoint other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Ids compare ordinally and case-sensitively, so AMC1 and amc1 are different endpoints
            // even though ToString upper-cases the host.
            if (!Equals(Id, other.Id))
                return false;

            if (!Equals(DnsEndPoint, other.DnsEndPoint))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is AmcEndpoint other))
                return base.Equals(obj);

            return Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, DnsEndPoint);
        }
    }
}
