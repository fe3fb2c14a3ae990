using FocusLynx.Alpaca;
using FocusLynx.Alpaca.Controllers;
using FocusLynx.Alpaca.Data;
using Jalrobex.FocuserManager;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;

// The start: loads the settings and the saved hubs, starts discovery and the update check, then
// serves the web UI and the Alpaca API on Settings.Port.
Settings settings = ServerSettings.Default;

SerilogInjectable logger = new SerilogInjectable();
Jalrobex.FocusLynx.Logging.SetLogger(logger);
new DeviceInstanceManager(logger);

DeviceManager.SetLocation(() => ServerSettings.Default.Location);
DeviceManager.SetPreventDisconnects(() => ServerSettings.Default.PreventDisconnects);
DeviceManager.SetPreventDispose(() => ServerSettings.Default.PreventDispose);

new FocusLynx.Alpaca.Discovery.Server(settings.Port);
new UpdateChecker(typeof(ServerSettings).Assembly.GetName().Version, "FocusLynx");

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
// The UI's scripts and styles come from the build output and the packages, as in a published build.
builder.WebHost.UseStaticWebAssets();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (settings.AllowRemoteAccess)
        kestrel.ListenAnyIP(settings.Port);
    else
        kestrel.ListenLocalhost(settings.Port);
});

// Alpaca JSON keeps the PascalCase property names.
builder.Services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddBlazoredToast();
builder.Services.AddSingleton<MenuRefreshService>();
builder.Services.AddScoped<AuthorizationFilter>();

WebApplication app = builder.Build();
app.MapStaticAssets();
app.UseAntiforgery();
app.MapControllers();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
