/*
 * A command carrying an AMC endpoint and the firmware stream to install. Both are required, and
 * ToString prints only the endpoint.
 */
using Ixdalin.AmcGateway.Models;
using System;
using System.IO;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class UpgradeCommand : IAppCommand
	{
		public UpgradeCommand(AmcEndpoint endpoint, Stream firmware)
		{
			Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
			Firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
		}

		public AmcEndpoint Endpoint { get; }
		public Stream Firmware { get; }

		public override string ToString() => $"UpgradeCommand(endpoint={Endpoint})";
	}
}
