// Stand-in for the Autofac module of the device maker's library, which can't be had: registers
// the client factories, so that every factory and every Func<IDeviceCommunicationKeyProvider, …>
// the gateway takes resolves.
using Autofac;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;

namespace Ixdalin.Net.Amc.Communications.Infrastructure.AutofacModules
{
    public sealed class AmcNetworkLibModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TransparentClassicAccessClientFactory>().As<ITransparentClassicAccessClientFactory>();
            builder.RegisterType<TransparentSecureAccessClientFactory>().As<ITransparentSecureAccessClientFactory>();
            builder.RegisterType<DeviceCapabilityClientFactory>().As<IDeviceCapabilityClientFactory>();
            builder.RegisterType<DeviceManagementClientFactory>().As<IDeviceManagementClientFactory>();
            builder.RegisterType<FirmwareClientFactory>().As<IFirmwareClientFactory>();
        }
    }
}
