/*
 * Parses one input line into a request id and a command that may be null.
 */
using Ixdalin.AmcGateway.Application.Commands;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
	internal interface ICommandBuilder
	{
		(string requestId, IAppCommand? cmd) Parse(string line);
	}
}
