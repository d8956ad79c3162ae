/*
 * Async-compatible mutual exclusion over a one-slot SemaphoreSlim. LockAsync waits for the slot
 * and returns a handle whose Dispose or DisposeAsync releases it, which suits using or await
 * using.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Helper
{
	internal sealed class AsyncLock : IDisposable
	{
		private readonly SemaphoreSlim _semaphore;

		public AsyncLock()
		{
			_semaphore = new SemaphoreSlim(1, 1);
		}

		/// <summary>
		/// If the token is cancelled while waiting, WaitAsync throws OperationCanceledException and
		/// no handle is returned, so there is nothing to release.
		/// </summary>
		public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
		{
			await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			// Each Dispose call on the handle releases the semaphore once.
			return new ReleaseLock(() => _semaphore.Release());
		}

		public void Dispose()
		{
			_semaphore?.Dispose();
		}

		private class ReleaseLock : IAsyncDisposable, IDisposable
		{
			private readonly Action _action;

			public ReleaseLock(Action action)
			{
				_action = action ?? throw new ArgumentNullException(nameof(action));
			}

			public void Dispose()
			{
				_action();
			}

			/// <summary>
			/// Runs the synchronous release and reports any exception as a faulted ValueTask
			/// instead of throwing directly from DisposeAsync.
			/// </summary>
			public ValueTask DisposeAsync()
			{
#pragma warning disable 8031
				try
				{
					Dispose();
					return default;
				}
				catch (Exception exc)
				{
					return new ValueTask(Task.FromException(exc));
				}
#pragma warning restore 8031
			}
		}
	}
}
