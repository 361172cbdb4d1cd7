/*
 * Starts the application: it builds a generic host that wires configuration, logging and singleton
 * services, starts that host, runs the main form's message loop, and stops the host once the form
 * closes. Among the configuration sources added here, later ones override earlier ones, so
 * command-line values win over the JSON files, which win over Z_-prefixed environment variables.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

public static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        using var host = CreateHostBuilder(args).Build();

        host.Start();

        // The call blocks until the main form closes; the form comes from the container so that
        // its dependencies are injected.
        Application.Run(host.Services.GetRequiredService<MainForm>());

        // Waits synchronously because Main is not async; the using declaration then disposes the
        // host.
        host.StopAsync().GetAwaiter().GetResult();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostContext, config) =>
            {
                config.AddEnvironmentVariables(prefix: "Z_");
                config.AddJsonFile("appsettings.json", optional: true);
                config.AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json", optional: true);
                config.AddCommandLine(args);
            })
            .ConfigureLogging((hostContext, logging) =>
            {
                logging.AddConfiguration(hostContext.Configuration.GetSection("Logging"));
                logging.AddConsole();
                logging.AddDebug();
                // The log file is written to the same per-user folder as settings.json.
                logging.AddProvider(new FileLoggerProvider(Path.Combine(SettingsStore.DefaultSettingsDirectory, "ZPreview.log")));
            })
            .ConfigureServices((_, services) =>
            {
                services.AddSingleton<SettingsStore>();
                services.AddSingleton<PreviewSettingsService>();
                // Both registrations resolve to one shared instance, so state set through either
                // interface is seen by both.
                services.AddSingleton<IPreviewUiStateStore>(serviceProvider => serviceProvider.GetRequiredService<PreviewSettingsService>());
                services.AddSingleton<PreviewCommandService>();
                services.AddSingleton<WindowPositionManager>();
                services.AddSingleton<PreviewHandlerCatalog>();
                services.AddSingleton<IEmbeddedPreviewProvider, EmbeddedPreviewProvider>();
                services.AddSingleton<ZTreeMonitorController>();
                services.AddSingleton<MainForm>();
            });
}
