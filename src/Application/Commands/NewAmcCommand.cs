/*
 * An immutable command carrying the endpoint and configuration of an AMC to add. Both are
 * required, and ToString prints both values.
 */
using Ixdalin.AmcGateway.Models;
using System;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class NewAmcCommand : IAppCommand
	{
		public NewAmcCommand(AmcEndpoint amcEndpoint, AmcConfiguration amcConfiguration)
		{
			Endpoint = amcEndpoint ?? throw new ArgumentNullException(nameof(amcEndpoint));
			Configuration = amcConfiguration ?? throw new ArgumentNullException(nameof(amcConfiguration));
		}

		public AmcEndpoint Endpoint { get; }
		public AmcConfiguration Configuration { get; }

		public override string ToString() => $"NewAmcCommand(endpoint={Endpoint}, configuration={Configuration})";
	}
}
