/*
 * An async-disposable named pipe that reads and writes text lines, waits for a connection, and
 * reports whether it is connected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.NamedPipes
{
	internal interface INamedPipe : IAsyncDisposable
	{
		bool IsConnected { get; }

		Task<string> ReadLineAsync(CancellationToken cancellationToken);
		Task WriteLineAsync(string value);
		Task WaitForConnectionAsync(CancellationToken cancellationToken);
	}
}
