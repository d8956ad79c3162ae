/*
 * An immutable command carrying an AMC endpoint and the master key to enroll on it. Both are
 * required, and ToString leaves the key out.
 */
using Ixdalin.AmcGateway.Models;
using System;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class ProvisionCommand : IAppCommand
	{
		public ProvisionCommand(AmcEndpoint endpoint, byte[] masterKey)
		{
			Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
			MasterKey = masterKey ?? throw new ArgumentNullException(nameof(masterKey));
		}

		public AmcEndpoint Endpoint { get; }
		public byte[] MasterKey { get; }

		public override string ToString() => $"ProvisionCommand(endpoint={Endpoint}, master-key=…)";
	}
}
