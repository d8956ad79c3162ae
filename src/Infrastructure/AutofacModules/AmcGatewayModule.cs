/*
 * Autofac module that registers the gateway's services in one container. The sending and receiving
 * telegram pipelines receive their actions as collections: ExpiringAction and LoggingAction are
 * registered for both directions, followed by a publish action for each. Registrations marked
 * SingleInstance share one instance per container, while the rest get a new instance on each
 * resolution. Command handlers are found by scanning this assembly, and the communication
 * library's module adds its own registrations.
 */
using System.Diagnostics.CodeAnalysis;

using Autofac;

using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.Capabilities;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.Credentials;
using Ixdalin.AmcGateway.Application.Services.Firmware;
using Ixdalin.AmcGateway.Application.Services.KeyVerification;
using Ixdalin.AmcGateway.Application.Services.Logging;
using Ixdalin.AmcGateway.Application.Services.MessageBuilder;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Application.Services.Notifier;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Application.Services.Pipeline.Actions;
using Ixdalin.AmcGateway.Application.Services.TelegramDispatcher;
using Ixdalin.AmcGateway.Controllers;
using Ixdalin.AmcGateway.NamedPipes;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.Infrastructure.AutofacModules;

namespace Ixdalin.AmcGateway.Infrastructure.AutofacModules
{
	[ExcludeFromCodeCoverage]
	internal sealed class AmcGatewayModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			//internal communication
			builder.RegisterType<SendingTelegramPipeline>().As<ISendingTelegramPipeline>();
			builder.RegisterType<ReceivingTelegramPipeline>().As<IReceivingTelegramPipeline>();

			// Autofac yields collection members in registration order, so
			// IEnumerable<ISendingTelegramPipelineAction> lists expiring, logging, then
			// publishing.
			builder.RegisterType<ExpiringAction>().As<ISendingTelegramPipelineAction>();
			builder.RegisterType<LoggingAction>().As<ISendingTelegramPipelineAction>();
			builder.RegisterType<PublishToAmcAction>().As<ISendingTelegramPipelineAction>();

			// These are separate registrations for the receive side, without SingleInstance, so
			// they do not share instances with the send side.
			builder.RegisterType<ExpiringAction>().As<IReceivingTelegramPipelineAction>();
			builder.RegisterType<LoggingAction>().As<IReceivingTelegramPipelineAction>();
			builder.RegisterType<PublishToLacAction>().As<IReceivingTelegramPipelineAction>();

			// One shared instance serves both IAmcManagingService and IAmcResolver, so both
			// interfaces see the same state.
			builder.RegisterType<AmcManagingService>().As<IAmcManagingService>()
				.As<IAmcResolver>().SingleInstance();
			builder.RegisterType<TelegramPipelineFactory>().As<ITelegramPipelineFactory>().SingleInstance();
			builder.RegisterType<AmcLogger>().As<IAmcLogger>().SingleInstance();
			builder.RegisterType<TelegramBuilder>().As<ITelegramBuilder>().SingleInstance();
			builder.RegisterType<CommandBuilder>().As<ICommandBuilder>().SingleInstance();
			builder.RegisterType<PacketBuilder>().As<IPacketBuilder>().SingleInstance();
			builder.RegisterType<TelegramDispatcherFactory>().As<ITelegramDispatcherFactory>().SingleInstance();

			// AsSelf lets consumers ask for a specific dispatcher by concrete type, while both
			// stay in the ITelegramDispatcherService collection. Resolving the interface alone
			// returns the last registration, PassThroughTelegramDispatcherService.
			builder.RegisterType<SecureTelegramDispatcherService>().AsSelf().As<ITelegramDispatcherService>();
			builder.RegisterType<PassThroughTelegramDispatcherService>().AsSelf().As<ITelegramDispatcherService>();

			builder.RegisterType<CommandExecutionService>().As<ICommandExecutionService>();

			builder.RegisterType<DeviceCommunicationKeyProvider>().As<IDeviceCommunicationKeyProvider>();

			builder.RegisterType<AmcContext>().AsSelf();

			// AsImplementedInterfaces exposes every interface the class implements except
			// IDisposable, with a new instance per resolution.
			builder.RegisterType<ProgressNotifier>().AsImplementedInterfaces();

			builder.RegisterType<DeviceUpgradeFirmwareService>().AsImplementedInterfaces();
			builder.RegisterType<EnrollCustomKeyService>().AsImplementedInterfaces();
			builder.RegisterType<KeyVerificationService>().AsImplementedInterfaces();
			builder.RegisterType<DeviceCapabilitiesService>().AsImplementedInterfaces();
			builder.RegisterType<TelegramFormatter>().AsImplementedInterfaces();
			// A single resolver instance is shared, so whatever it caches lives as long as the
			// container.
			builder.RegisterType<CachingNameResolverService>().As<INameResolverService>().SingleInstance();
			builder.RegisterType<AutoDeviceUpgradeFirmwareService>().AsImplementedInterfaces();
			builder.RegisterType<MultistageUpgradeFirmwareService>().AsImplementedInterfaces();
			builder.RegisterType<IntermediateBootloaderProvider>().AsImplementedInterfaces();

			//the command handlers
			builder.RegisterAssemblyTypes(ThisAssembly)
				.AssignableTo<ICommandHandler>()
				.As<ICommandHandler>();

			//pipe communication
			builder.RegisterType<TelegramController>().As<ITelegramController>().As<INamedPipeController>()
				.SingleInstance();
			// Both controllers are also registered as INamedPipeController, so resolving that
			// collection yields these two singletons.
			builder.RegisterType<AmcController>().As<IAmcController>().As<INamedPipeController>().SingleInstance();
			// The controllers dispose each pipe when its client is gone, so the container neither
			// keeps nor disposes them.
			builder.RegisterType<NamedPipe>().As<INamedPipe>().ExternallyOwned();
			builder.RegisterType<NamedPipeFactory>().As<INamedPipeFactory>();

			//the communication library
			builder.RegisterModule<AmcNetworkLibModule>();
		}
	}
}
