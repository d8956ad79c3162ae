/*
 * Supplies the host builder callbacks that Program uses: configuration sources, service
 * registrations, the Autofac module and the Serilog setup. Each callback rejects null arguments.
 * The host builds configuration before services and logging. The options bound in ConfigureService
 * and the logging directory read in ConfigureLogging therefore both see the merged values from the
 * JSON files and environment variables.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Autofac;
using Ixdalin.AmcGateway.Configuration;
using Ixdalin.AmcGateway.Infrastructure.AutofacModules;
using Ixdalin.AmcGateway.Infrastructure.AutoMapper;
using Ixdalin.AmcGateway.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace Ixdalin.AmcGateway
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class Startup
    {
        internal static void ConfigureService(HostBuilderContext hostContext, IServiceCollection services)
        {
            if (hostContext == null)
            {
                throw new ArgumentNullException(nameof(hostContext));
            }

            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            services.AddOptions();
            // Each options type is registered twice. It is a plain singleton, bound once on first
            // resolve, that falls back to default values when its section is missing. It is also
            // registered through Configure for IOptions consumers.
            services.AddSingleton<AmcGatewayOptions>(_ =>
                hostContext.Configuration.GetSection(nameof(AmcGatewayOptions)).Get<AmcGatewayOptions>() ??
                new AmcGatewayOptions());

            services.Configure<AmcGatewayOptions>(hostContext.Configuration.GetSection(nameof(AmcGatewayOptions)));

            services.AddSingleton<AmcLoggingOptions>(_ =>
                hostContext.Configuration.GetSection(nameof(AmcLoggingOptions)).Get<AmcLoggingOptions>() ??
                new AmcLoggingOptions());

            services.Configure<AmcLoggingOptions>(hostContext.Configuration.GetSection(nameof(AmcLoggingOptions)));

            services.AddSingleton<DeviceKeyOptions>(_ =>
                hostContext.Configuration.GetSection(nameof(DeviceKeyOptions)).Get<DeviceKeyOptions>() ??
                new DeviceKeyOptions());

            services.Configure<DeviceKeyOptions>(hostContext.Configuration.GetSection(nameof(DeviceKeyOptions)));

            // AutoMapper picks up the profiles in the assembly that holds AmcGatewayProfile.
            services.AddAutoMapper(typeof(AmcGatewayProfile).Assembly);

            // Hosted services start in registration order, so the controllers are started before
            // the heartbeat.
            services.AddHostedService<ControllerHostingService>();

            services.AddHostedService<HeartbeatService>();
        }

        internal static void ConfigureContainer(HostBuilderContext hostContext, ContainerBuilder builder)
        {
            if (hostContext == null)
            {
                throw new ArgumentNullException(nameof(hostContext));
            }

            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            builder.RegisterModule(new AmcGatewayModule());
        }

        internal static void ConfigureConfiguration(HostBuilderContext hostContext, IConfigurationBuilder config)
        {
            if (hostContext == null)
            {
                throw new ArgumentNullException(nameof(hostContext));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Later sources override earlier ones in this order: appsettings.json, the environment
            // file (appsettings.Production.json under Production), appsettings.User.json, then
            // environment variables. Every file is optional and is reloaded when it changes.
            config
                .AddJsonFile("appsettings.json", true, true)
                .AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json",
                    true,
                    true)
                .AddJsonFile("appsettings.User.json",
                    true,
                    true)
                .AddEnvironmentVariables();
        }

        internal static void ConfigureLogging(HostBuilderContext hostContext, LoggerConfiguration config)
        {
            if (hostContext == null)
            {
                throw new ArgumentNullException(nameof(hostContext));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // The options are bound straight from configuration because this callback receives no
            // service container. A missing section gives default values.
            var gatewayConfig = hostContext.Configuration.GetSection(nameof(AmcGatewayOptions)).Get<AmcGatewayOptions>() ?? new AmcGatewayOptions();
            // ExpandEnvironmentVariables replaces %NAME% references in LoggingDir with their
            // values.
            var loggingDir = Environment.ExpandEnvironmentVariables(gatewayConfig.LoggingDir);

            // The file sink starts a new file each day and also whenever a file reaches
            // 100_000_000 bytes, and it keeps the seven newest. Serilog inserts the roll stamp
            // before the '.log' extension of the name built from the application name.
            config
                .ReadFrom.Configuration(hostContext.Configuration)
                .Enrich.FromLogContext()
                .WriteTo
                .File(
                    loggingDir + @"/" + hostContext.HostingEnvironment.ApplicationName + "-.log",
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}",
                    encoding: Encoding.UTF8,
                    fileSizeLimitBytes: 100_000_000,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7,
                    hooks: new Serilog.Sinks.File.Header.HeaderWriter(LogfileHeaderFactory, true)
                );

            // Console output is added only in the Development environment, on top of the file
            // sink.
            if (hostContext.HostingEnvironment.IsDevelopment())
            {
                config.WriteTo.Console(
                    LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}");
            }
        }

        /// <summary>
        /// Builds the log file banner: the assembly name and its file and product versions, set
        /// between lines of 80 '=' characters.
        /// </summary>
        private static string LogfileHeaderFactory()
        {
            var sb = new StringBuilder();
            const int TEXTWIDTH = 80;
            var boldLine = new string('=', TEXTWIDTH);
            var thinLine = new string('=', TEXTWIDTH);

            sb.AppendLine(boldLine);
            sb.AppendLine($"{ThisAssembly.AssemblyName}");
            sb.AppendLine(thinLine);
            sb.AppendFormat("File Version - v{0}", ThisAssembly.AssemblyFileVersion).AppendLine();
            sb.AppendFormat("Product Version - v{0}", ThisAssembly.AssemblyInformationalVersion).AppendLine();
            sb.AppendLine(boldLine);

            return sb.ToString();
        }
    }
}
