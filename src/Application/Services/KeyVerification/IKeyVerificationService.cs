/*
 * Reports which of three key kinds an AMC uses. The master key to check against is optional and
 * defaults to null.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.KeyVerification
{
	internal enum UsedDeviceKey
	{
		ProvisionKey,
		CustomKey,
		SpecificCustomKey
	}

	internal interface IKeyVerificationService
	{
		Task<UsedDeviceKey> VerifyUsedKeyAsync(AmcEndpoint device, byte[]? masterKey = null, CancellationToken cancellationToken = default);
	}
}
