using System.IO;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
	/// <summary>
	///	The service provides an intermediate bootloader
	/// </summary>
	internal interface IIntermediateBootloaderProvider
	{
		/// <summary>
		/// The intermediate bootloader file
		/// </summary>
		/// <returns>The stream which contains the bootloader file</returns>
		Stream GetBootloaderStream();
	}
}
