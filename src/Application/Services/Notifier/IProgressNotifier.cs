using System;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;

namespace Ixdalin.AmcGateway.Application.Services.Notifier
{
	/// <summary>
	/// Receives the progress of a firmware upload.
	/// </summary>
	internal interface IProgressNotifier : IProgress<FirmwareDownloadProgress>
	{
	}
}
