/*
 * Answers a request for the registered AMCs by reading their endpoints from the managing service
 * and mapping them to payload objects, which become the command result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Contracts.Payloads;
using Ixdalin.AmcGateway.Models;
using AutoMapper;

namespace Ixdalin.AmcGateway.Application.Commands
{
    internal sealed class GetKnownAmcsCommand : IAppCommand
    {
        #region Overrides of Object

        /// <inheritdoc />
        public override string ToString()
        {
            return "GetKnownAmcsCommand";
        }

        #endregion
    }

    internal sealed class GetKnownAmcsCommandHandler : BaseCommandHandler<GetKnownAmcsCommand>
    {
        private readonly IAmcManagingService _amcManagingService;
        private readonly IMapper _mapper;

        public GetKnownAmcsCommandHandler(IAmcManagingService amcManagingService, 
            IMapper mapper)
        {
            _amcManagingService = amcManagingService ?? throw new ArgumentNullException(nameof(amcManagingService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <inheritdoc />
        protected override async Task<CommandExecutionResult> HandleAsync(GetKnownAmcsCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            // Reading the list takes the service's lock and creates any registered context not yet
            // created; with nothing registered the result is an empty list.
            var res = await _amcManagingService.QueryAsync().ConfigureAwait(false);
            // ToList turns the read-only list into the IList<AmcEndpoint> source type that this
            // Map call names.
            var epLst = _mapper.Map<IList<AmcEndpoint>, IList<EndpointPayload>>(res.ToList());

            return new CommandExecutionResult(epLst, null);
        }
    }
}
