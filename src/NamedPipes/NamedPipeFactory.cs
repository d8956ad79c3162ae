/*
 * Wraps a supplied delegate so that pipe creation can be swapped out. Each call passes its name,
 * direction and instance limit straight through, with -1 as the default limit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;

namespace Ixdalin.AmcGateway.NamedPipes
{
    [ExcludeFromCodeCoverage]
    internal sealed class NamedPipeFactory : INamedPipeFactory
    {
        private readonly Func<string, PipeDirection, int, INamedPipe> _factory;

        public NamedPipeFactory(Func<string, PipeDirection, int, INamedPipe> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public INamedPipe CreateNamedPipeStream(string pipeName, PipeDirection direction, int maxInstances = -1)
        {
            return _factory(pipeName, direction, maxInstances);
        }
    }
}
