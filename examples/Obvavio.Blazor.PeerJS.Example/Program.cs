/*
 * Boots the WebAssembly example, sharing one PeerJsService and registering both example handlers
 * on it before the host runs.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Obvavio.Blazor.PeerJS.Example;
using Obvavio.Blazor.PeerJS.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.Services.AddSingleton<IPeerJsService, PeerJsService>();

var host = builder.Build();
// Registration needs the built container, so it follows Build.
var peerJsService = host.Services.GetRequiredService<IPeerJsService>();
peerJsService.RegisterHandler<UpperCaseHandler>(() => new UpperCaseHandler());
peerJsService.RegisterHandler<LogHandler>(() => new LogHandler());
await host.RunAsync();
