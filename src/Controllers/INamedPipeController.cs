/*
 * A named pipe controller whose RunAsync takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Controllers
{
	internal interface INamedPipeController
	{
		Task RunAsync(CancellationToken cancellationToken);
	}
}
