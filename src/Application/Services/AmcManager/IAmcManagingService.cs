/*
 * A disposable registry of AMCs that adds, updates, removes, lists and initializes endpoints. It
 * also inherits the pipeline and id lookups of IAmcResolver.
 */
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.AmcManager
{
	internal interface IAmcManagingService : IAmcResolver, IDisposable
	{
		Task<string> AddAsync(AmcEndpoint endpoint, AmcConfiguration config);
		Task UpdateAsync(AmcEndpoint endpoint, AmcConfiguration config);
		Task<bool> RemoveAsync(string amcId);
		Task<IReadOnlyList<AmcEndpoint>> QueryAsync();
		Task InitializeAmcAsync(AmcEndpoint endpoint);
	}
}
