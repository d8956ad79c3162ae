/*
 * Runs a delegate up to a fixed number of attempts, retrying only while a predicate classes the
 * thrown exception as transient. The async and sync paths share this logic: each keeps the latest
 * exception and rethrows it when attempts run out or a non-transient exception occurs.
 */
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Helper
{
	public sealed class RetryPolicy
	{
		private readonly Predicate<Exception> _transientException;
		private readonly int _numRetries;

		public RetryPolicy(Predicate<Exception>? isTransientException = null, int numRetries = 5)
		{
			// numRetries counts every attempt, including the first, so 5 means at most five calls.
			if (numRetries < 1)
				throw new ArgumentOutOfRangeException(nameof(numRetries), "The number of retries must be greater than zero.");

			_transientException = isTransientException ?? DefaultPredicate;
			_numRetries = numRetries;
		}

		public async Task ExecuteAsync(Func<Task> func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));

			Exception? caughtException = null;
			for (int i = 0; i < _numRetries; i++)
			{
				try
				{
					await func().ConfigureAwait(false);
					return;
				}
				catch (Exception e)
				{
					caughtException = e;
					// A non-transient exception ends the loop at once, without using the remaining
					// attempts.
					if (!_transientException(e))
						break;
				}
			}

			if (caughtException != null)
				throw caughtException;
		}

		public void Execute(Action action)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));

			Exception? caughtException = null;
			for (int i = 0; i < _numRetries; i++)
			{
				try
				{
					action();
					return;
				}
				catch (Exception e)
				{
					caughtException = e;
					// Same rule as the async path: non-transient exceptions stop retrying
					// immediately.
					if (!_transientException(e))
						break;
				}
			}

			if (caughtException != null)
				throw caughtException;
		}

		/// <summary>
		/// Without a caller-supplied predicate, only TimeoutException and its subclasses count as
		/// transient.
		/// </summary>
		private bool DefaultPredicate(Exception exc)
		{
			return exc is TimeoutException;
		}
	}
}
