/*
 * Adds no members to ITelegramPipelineAction; only its distinct type sets it apart.
 */
namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
	internal interface ISendingTelegramPipelineAction : ITelegramPipelineAction
	{
	}
}
