namespace Ixdalin.AmcGateway.Application.Commands
{
	/// <summary>
	/// A command parsed from the AmcControl pipe; its handler is chosen by its type.
	/// </summary>
	internal interface IAppCommand
	{
	}
}
