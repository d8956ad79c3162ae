/*
 * Pairs a key type with raw key bytes and compares by content. Two credentials built from separate
 * arrays holding the same bytes are equal and hash alike.
 */
using System;

namespace Ixdalin.AmcGateway.Models
{
    public sealed class Credential : IEquatable<Credential>
    {
        public Credential(CredentialType keyType, byte[] key)
        {
            CredentialType = keyType;
            // A null array throws, but an empty one is accepted; the mapping helpers filter out
            // empty keys before construction.
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public CredentialType CredentialType { get; }

        public byte[] Key { get; }

        public bool Equals(Credential other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (!Equals(CredentialType, other.CredentialType))
                return false;

            // Keys are equal when their bytes are, whichever arrays hold them.
            if (!Key.AsSpan().SequenceEqual(other.Key))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Credential other))
                return base.Equals(obj);

            return Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes the key bytes, matching Equals.
            var hash = new HashCode();
            hash.Add(CredentialType);
            hash.AddBytes(Key);
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            // The key bytes stay out of the text, so logging a credential, or an AmcConfiguration
            // that contains one, does not print them.
            return $"{nameof(Credential)}(type={CredentialType}, key=...)";
        }
    }
}
