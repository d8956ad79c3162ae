using System;

namespace Ixdalin.AmcGateway.Models
{
    public sealed class Credential : IEquatable<Credential>
    {
        public Credential(CredentialType keyType, byte[] key)
        {
            CredentialType = keyType;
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

            // Key equality compares array references, so two credentials with the same key bytes
            // in separate arrays are not equal.
            if (!Equals(Key, other.Key))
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
            // Hashes the array reference, matching Equals.
            return HashCode.Combine(CredentialType, Key);
        }

        public override string ToString()
        {
            // The key bytes are never written out, so logging a credential does not show it.
            const string extract = "...";
            return $"{nameof(Credential)}(type={CredentialType}, key={extract})";
        }
    }
}
