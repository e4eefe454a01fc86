using GalveTec.Dashboard;
using GalveTec.Dashboard.Services;
using GalveTec.ServerClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework's script (blazor.web.js) when run from the build output.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSingleton<DebuggingService>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// The dashboard's connection to the development server feeds the debugger box.
var server = app.Configuration.GetSection("DevServer");
var client = new LiveServerClient(server["Host"] ?? LiveServerClient.DefaultHost, server.GetValue("Port", LiveServerClient.DefaultPort));
client.BroadcastReceived += app.Services.GetRequiredService<DebuggingService>().OnBroadcast;

app.Run();
