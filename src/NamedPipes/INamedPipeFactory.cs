/*
 * Creates named pipes by name and direction; maxInstances defaults to -1.
 */
using System.IO.Pipes;

namespace Ixdalin.AmcGateway.NamedPipes
{
	internal interface INamedPipeFactory
	{
		INamedPipe CreateNamedPipeStream(string name, PipeDirection direction, int maxInstances = -1);
	}
}
