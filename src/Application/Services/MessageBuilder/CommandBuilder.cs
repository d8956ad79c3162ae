/*
 * Turns one JSON-RPC line into a request id and an application command. The line is deserialized,
 * and the method name is matched exactly and case-sensitively. The params object is then converted
 * to a payload type and mapped by AutoMapper into the command's models. Methods that take an
 * endpoint and a configuration share BuildCommand, which hands the payload to a lambda that maps
 * both.
 */
using System;
using System.IO;
using AutoMapper;
using Ixdalin.AmcGateway.Application.Commands;
using Ixdalin.AmcGateway.Contracts;
using Ixdalin.AmcGateway.Contracts.Payloads;
using Ixdalin.AmcGateway.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
    /// <summary>
    /// Builds the command a JSON-RPC request names; each method is named after its command class
    /// without "Command", and its params are mapped to the models by AutoMapper.
    /// </summary>
    internal sealed class CommandBuilder : ICommandBuilder
    {
        private readonly IMapper _mapper;

        public CommandBuilder(IMapper mapper)
        {
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <summary>
        /// Throws when the line is no request (id and method are required) or its params don't fit;
        /// an unknown method gives a null command.
        /// </summary>
        public (string requestId, IAppCommand? cmd) Parse(string line)
        {
            if (line == null)
                throw new ArgumentNullException(nameof(line));

            // JsonConvert gives null for a line holding the JSON literal null, and that becomes a
            // JsonSerializationException here.
            var request = JsonConvert.DeserializeObject<JsonRpcRequest>(line)
                ?? throw new JsonSerializationException("The line holds no request");

            // Example: method "GetStatus" with an object as params yields a GetStatusCommand.
            // "getstatus" or any unknown name falls to null, but the id is still returned, so the
            // caller gets it even without a command.
            IAppCommand? cmd = request.Method switch
            {
                "NewAmc" => BuildCommand<ConfigurationPayload>(request,
                    p => new NewAmcCommand(MapEndpoint(p), _mapper.Map<AmcConfiguration>(p.Configuration))),
                "UpdateAmc" => BuildCommand<ConfigurationPayload>(request,
                    p => new UpdateAmcCommand(MapEndpoint(p), _mapper.Map<AmcConfiguration>(p.Configuration))),
                "RemoveAmc" => new RemoveAmcCommand(_mapper.Map<string>(GetParams<DeviceIdentifierPayload>(request))),
                "GetKnownAmcs" => new GetKnownAmcsCommand(),
                "GetStatus" => new GetStatusCommand(_mapper.Map<AmcEndpoint>(GetParams<EndpointPayload>(request))),
                "Provision" => BuildCommand<ProvisionConfigurationPayload>(request,
                    p => new ProvisionCommand(MapEndpoint(p), _mapper.Map<byte[]>(p.Configuration))),
                "Upgrade" => BuildCommand<UpgradeConfigurationPayload>(request,
                    p => new UpgradeCommand(MapEndpoint(p), _mapper.Map<Stream>(p.Configuration))),
                "Migration" => BuildCommand<MigrationConfigurationPayload>(request, p =>
                {
                    // The migration configuration is mapped once and split into the master key and
                    // firmware the command takes.
                    var migration = _mapper.Map<AmcMigrationConfiguration>(p.Configuration);
                    return new MigrationCommand(MapEndpoint(p), migration.MasterKey, migration.Firmware);
                }),
                _ => null
            };

            return (request.Id, cmd);
        }

        private IAppCommand BuildCommand<T>(JsonRpcRequest request, Func<EndpointConfigurationPayload<T>, IAppCommand> build)
        {
            return build(GetParams<EndpointConfigurationPayload<T>>(request));
        }

        private AmcEndpoint MapEndpoint<T>(EndpointConfigurationPayload<T> payload)
        {
            return _mapper.Map<AmcEndpoint>(payload.Endpoint);
        }

        private static T GetParams<T>(JsonRpcRequest request)
        {
            // Params that are missing, null, an array or a scalar fail here; GetKnownAmcs never
            // calls this and so ignores its params.
            if (request.Params is not JObject parameters)
                throw new ArgumentException($"The method '{request.Method}' takes an object as params");

            // ToObject fills the payload from the object's properties; the ! only silences the
            // nullable warning.
            return parameters.ToObject<T>()!;
        }
    }
}
