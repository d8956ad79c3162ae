/*
 * Immutable set of communication keys plus a logging flag, with value equality over the keys and
 * the flag. IsSmartSecRequested is derived from whether a current key was given. Equal current
 * keys imply the same flag, so Equals and GetHashCode can leave it out without two equal instances
 * disagreeing on it.
 */
using System;

namespace Ixdalin.AmcGateway.Models
{
    internal sealed class AmcConfiguration : IEquatable<AmcConfiguration>
    {
        public AmcConfiguration(Credential currentKey = null, Credential previousKey = null, bool enableLogging = false)
        {
            EnableLogging = enableLogging;
            // Only the current key counts, so new AmcConfiguration(null, someKey) still reports
            // false.
            IsSmartSecRequested = currentKey != null;

            CurrentCommunicationKey = currentKey;
            PreviousCommunicationKey = previousKey;
        }

        public Credential CurrentCommunicationKey { get; }

        public Credential PreviousCommunicationKey { get; }

        public bool EnableLogging { get; }

        public bool IsSmartSecRequested { get; }

        public bool Equals(AmcConfiguration other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Static object.Equals handles a null key on either side, then defers to the byte-wise
            // equality of Credential.
            if (!Equals(CurrentCommunicationKey, other.CurrentCommunicationKey))
                return false;

            if (!Equals(PreviousCommunicationKey, other.PreviousCommunicationKey))
                return false;

            if (!EnableLogging.Equals(other.EnableLogging))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not an AmcConfiguration, including null, falls back to reference
            // equality and so compares unequal.
            if (!(obj is AmcConfiguration other))
                return base.Equals(obj);

            return Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(CurrentCommunicationKey, PreviousCommunicationKey, EnableLogging);
        }

        public override string ToString()
        {
            return $"{nameof(AmcConfiguration)}(" +
                       $"key={CurrentCommunicationKey}, " +
                       $"prev-key={PreviousCommunicationKey}, " +
                       $"enableLogging={EnableLogging}, " +
                       $"smartsec={IsSmartSecRequested}" +
                   ")";
        }
    }
}
