using CyveRel.Services;
using CyveRel.Web.Framework;
using CyveRel.Web.Framework.Components;

var builder = WebApplication.CreateBuilder(args);
// dotnet run serves the framework's and libraries' static assets from their build output.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddCyveRelApp(builder.Configuration);

var app = builder.Build();

app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(AppTranslations).Assembly, typeof(NextUI.App.SettingsPage).Assembly);

app.Run();

public partial class Program;
