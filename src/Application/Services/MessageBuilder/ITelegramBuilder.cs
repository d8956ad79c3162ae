/*
 * Builds text lines from telegrams and parses lines back into telegrams for a given direction.
 */
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
	internal interface ITelegramBuilder
	{
		string Build(Telegram tele);
		Telegram Parse(string line, Direction direction);
	}
}
