/*
 * A command naming the AMC id to remove. Both a null id and an empty id throw
 * ArgumentNullException.
 */
using System;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class RemoveAmcCommand : IAppCommand
	{
		public RemoveAmcCommand(string amcId)
		{
			if (string.IsNullOrEmpty(amcId))
			{
				throw new ArgumentNullException(nameof(amcId));
			}
			AmcId = amcId;
		}

		public string AmcId { get; }

		public override string ToString() => "RemoveAmcCommand(id=" + AmcId + ")";
	}
}
