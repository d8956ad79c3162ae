/*
 * An abstraction over host lookup that returns the IP addresses for a name or address.
 */
using System.Net;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.NameResolver
{
	internal interface IDns
	{
		Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress);
	}
}
