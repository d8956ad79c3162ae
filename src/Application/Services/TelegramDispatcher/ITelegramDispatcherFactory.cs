/*
 * Creates a telegram dispatcher from a flag saying whether smart secure is enabled.
 */
namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
	internal interface ITelegramDispatcherFactory
	{
		ITelegramDispatcherService CreateDispatcher(bool smartSecureEnabled);
	}
}
