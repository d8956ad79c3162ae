/*
 * Registers one AutoMapper configuration built from AmcGatewayProfile and one IMapper created from
 * it, both shared for the container's lifetime.
 */
using System.Diagnostics.CodeAnalysis;

using Autofac;

using AutoMapper;
using AutoMapper.Configuration;

using Ixdalin.AmcGateway.Infrastructure.AutoMapper;

namespace Ixdalin.AmcGateway.Infrastructure.AutofacModules
{
    [ExcludeFromCodeCoverage]
    internal sealed class AutoMapperModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // AutoActivate builds the configuration, and with it the profile, when the container
            // is built rather than at first mapper use.
            builder.Register(_ => CreateMapperConfigurationExpression()).AsSelf().SingleInstance()
                .AutoActivate();
            // The mapper is resolved from the shared configuration, so it always uses the same
            // profile setup.
            builder.Register(ctx => ctx.Resolve<MapperConfiguration>().CreateMapper()).As<IMapper>().SingleInstance();
        }

        private static MapperConfiguration CreateMapperConfigurationExpression()
        {
            return new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<AmcGatewayProfile>();
            });
        }
    }
}
