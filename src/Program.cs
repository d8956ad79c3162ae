/*
 * Starts the gateway as a generic host that runs either as a Windows service or as a console
 * program. Main builds the host from Startup's configuration, container, service and logging
 * callbacks. It logs lifetime events through the resolved Serilog logger. Until the host has
 * stopped, it clears the time zone cache whenever the system time changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

namespace Ixdalin.AmcGateway
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static class Program
    {
        private static ILogger _logger;

        public static async Task Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();

            // Logging might not be initialized at this point
            _logger = host.Services.GetService<ILogger>();

            var lifetime = host.Services.GetService<IHostApplicationLifetime>();

            // TimeZoneInfo caches zone data, so without clearing it, local time conversions would
            // keep using the old zone after a change.
            Microsoft.Win32.SystemEvents.TimeChanged += ClearTimeZoneCache;

            _logger.Information("Gateway starting...");
            // The registrations are disposed when Main returns, after RunAsync has completed.
            await using var onStarted = lifetime.ApplicationStarted.Register(
                () => { _logger.Information("Gateway started"); });

            await using var onStopping = lifetime.ApplicationStopping.Register(
                () => { _logger.Information("Gateway stopping..."); });

            await using var onStopped = lifetime.ApplicationStopped.Register(
                () =>
                {
                    _logger.Information("Gateway stopped; disposing resources...");
                });

            // Returns only once the host has shut down.
            await host.RunAsync();

            Microsoft.Win32.SystemEvents.TimeChanged -= ClearTimeZoneCache;
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            // A Windows service starts in a system working directory. The content root, where the
            // appsettings files are looked up, is therefore taken from the executable's folder
            // instead.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                currentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
            else
            {
                Console.Title = ThisAssembly.AssemblyName;
            }

            // The environment comes from ASPNETCORE_ENVIRONMENT and is Production when that
            // variable is unset. It selects the extra appsettings file and decides whether console
            // logging is on.
            return Host.CreateDefaultBuilder(args)
                .UseEnvironment(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production")
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureAppConfiguration(Startup.ConfigureConfiguration)
                .ConfigureContainer<Autofac.ContainerBuilder>(Startup.ConfigureContainer)
                .UseWindowsService()
                .UseContentRoot(currentDirectory) // This must be after UseWindowsService
                .ConfigureServices(Startup.ConfigureService)
                .UseSerilog(Startup.ConfigureLogging);
        }

        private static void ClearTimeZoneCache(object sender, EventArgs e)
        {
            _logger?.Information("Timezone has changed! Resetting cached data");
            TimeZoneInfo.ClearCachedData();
        }
    }
}
