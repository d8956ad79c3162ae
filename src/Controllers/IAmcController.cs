namespace Ixdalin.AmcGateway.Controllers
{
	/// <summary>
	/// Serves the AmcControl pipe.
	/// </summary>
	internal interface IAmcController : INamedPipeController
	{
	}
}
