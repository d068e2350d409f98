/*
 * Configures and starts the client's host: logging goes only to the console through a custom
 * formatter, MediatR handlers come from the core assembly, and the core services are registered as
 * singletons. After the host is built, a device watcher starts on its own thread, the vocal
 * manager is initialized in either simulation or normal mode, and the host then runs until
 * shutdown.
 */
using CimClient.Core;
using CimClient.Core.Loggers;
using CimClient.Core.Messaging;
using CimClient.Core.Shared;
using CimClient.Core.State;
using CimClient.Core.UsbConfig;
using CimClient.Core.Vocal;
using CimClient.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

// The content root is the executable's directory, so configuration files are found there whatever
// the working directory is.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

builder.Logging.ClearProviders();
builder.Logging.AddConsole(options => options.FormatterName = CustomConsoleFormatter.CustomFormatterName)
    .AddConsoleFormatter<CustomConsoleFormatter, SimpleConsoleFormatterOptions>();

builder.Services.AddMediatR(configuration =>
{
    configuration.RegisterServicesFromAssemblyContaining<StateService>();
    // Open generic processors wrap every MediatR request type.
    configuration.AddOpenRequestPreProcessor(typeof(GenericRequestPreProcessor<>));
    configuration.AddOpenRequestPostProcessor(typeof(GenericRequestPostProcessor<,>));
});
builder.Services.AddSingleton<ArtemisRestClient>();
builder.Services.AddSingleton<IMessagingService, MessagingService>();
builder.Services.AddSingleton<Client>();
builder.Services.AddSingleton<IStateService, StateService>();
builder.Services.AddSingleton<ICimAdapter, VocalAdapter>();
builder.Services.AddSingleton<IVocalManager, VocalManager>();

var host = builder.Build();

// Being a background thread, it does not keep the process alive at exit.
new Thread(() => new DeviceWatcher()) { IsBackground = true }.Start();
var vocalManager = host.Services.GetRequiredService<IVocalManager>();
// A missing or unparsable setting counts as false and takes the normal path.
if (bool.TryParse(builder.Configuration["System:IsSimulationMode"], out var isSimulationMode) && isSimulationMode)
{
    // In simulation mode the state service is initialized before the vocal manager.
    await host.Services.GetRequiredService<IStateService>().Initialize();
    await vocalManager.Initialize();
}
else await vocalManager.InitializeAsync();
await host.RunAsync();
