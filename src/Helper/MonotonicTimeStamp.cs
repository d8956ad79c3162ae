/*
 * Wraps Stopwatch.GetTimestamp ticks to measure elapsed time and deadlines independently of the
 * wall clock. Instances come from Now, Infinite or Add. A default struct holds zero, which
 * subtraction rejects as uninitialized. Comparison and equality use the raw tick count, and Add
 * converts a TimeSpan into ticks through Stopwatch.Frequency.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Helper
{
	internal struct MonotonicTimeStamp : IEquatable<MonotonicTimeStamp>
	{
		private readonly long _timestamp;

		/// <summary>
		/// long.MaxValue compares greater than any real timestamp, so Infinite works as a deadline
		/// that is never reached.
		/// </summary>
		public static readonly MonotonicTimeStamp Infinite = new MonotonicTimeStamp(long.MaxValue);

		[SuppressMessage("Style", "CA1805", Justification = "We are dealing with a default valid value that can be overwritten")]
		public static MonotonicTimeStamp Now()
		{
			return new MonotonicTimeStamp(Stopwatch.GetTimestamp());
		}

		private MonotonicTimeStamp(long timestamp)
		{
			_timestamp = timestamp;
		}

		public static TimeSpan operator -(MonotonicTimeStamp to, MonotonicTimeStamp from)
		{
			// A zero tick count marks a default-constructed struct that never came from Now.
			if (to._timestamp == default)
				throw new ArgumentException("MonotonicTimeStamp not initialized, use MonotonicTimeStamp.Now()", nameof(to));

			if (from._timestamp == default)
				throw new ArgumentException("MonotonicTimeStamp not initialized, use MonotonicTimeStamp.Now()", nameof(from));

			// Stopwatch ticks are converted to TimeSpan ticks by Stopwatch.Frequency.
			var diffTicks = to._timestamp - from._timestamp;

			// Worked example: with a Frequency of 10,000,000 and a difference of 25,000,000 ticks,
			// the result is 2.5 seconds.
			return TimeSpan.FromSeconds((double)diffTicks / Stopwatch.Frequency);
		}

		public static bool operator >(MonotonicTimeStamp a, MonotonicTimeStamp b)
		{
			// Unlike subtraction, the comparison operators accept default values and compare them
			// as zero.
			return a._timestamp > b._timestamp;
		}

		public static bool operator <(MonotonicTimeStamp a, MonotonicTimeStamp b)
		{
			return a._timestamp < b._timestamp;
		}

		public static bool operator <=(MonotonicTimeStamp a, MonotonicTimeStamp b)
		{
			return a._timestamp <= b._timestamp;
		}

		public static bool operator >=(MonotonicTimeStamp a, MonotonicTimeStamp b)
		{
			return a._timestamp >= b._timestamp;
		}

		public MonotonicTimeStamp Add(TimeSpan ts)
		{
			// Example: adding 2 seconds at a Frequency of 1,000,000 adds 2,000,000 ticks;
			// fractions of a tick are truncated by the cast.
			return new MonotonicTimeStamp(_timestamp + (long)(ts.TotalSeconds * Stopwatch.Frequency));
		}

		public TimeSpan Subtract(MonotonicTimeStamp ts)
		{
			return this - ts;
		}

		public bool Equals(MonotonicTimeStamp other)
		{
			return _timestamp == other._timestamp;
		}

		public override bool Equals(object? obj)
		{
			return obj is MonotonicTimeStamp other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(_timestamp);
		}
	}
}
