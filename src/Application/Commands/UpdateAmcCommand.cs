/*
 * An immutable command carrying an AMC endpoint and its new configuration. Both are required, and
 * ToString prints both values.
 */
using Ixdalin.AmcGateway.Models;
using System;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class UpdateAmcCommand : IAppCommand
	{
		public UpdateAmcCommand(AmcEndpoint amcEndpoint, AmcConfiguration amcConfiguration)
		{
			Endpoint = amcEndpoint ?? throw new ArgumentNullException(nameof(amcEndpoint));
			Configuration = amcConfiguration ?? throw new ArgumentNullException(nameof(amcConfiguration));
		}

		public AmcEndpoint Endpoint { get; }
		public AmcConfiguration Configuration { get; }

		public override string ToString() => $"UpdateAmcCommand(endpoint={Endpoint}, configuration={Configuration})";
	}
}
