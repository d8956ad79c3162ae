/*
 * Adds no members to ITelegramPipeline; only its distinct type sets it apart.
 */
namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
	internal interface IReceivingTelegramPipeline : ITelegramPipeline
	{
	}
}
