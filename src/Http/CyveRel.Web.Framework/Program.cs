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
app.MapEasyReadCache();
app.MapBookFiles();
// The cover thumbnails LocalBookCover writes, at the address it gives them.
Directory.CreateDirectory(AppDataPaths.Combine("cover-thumbs"));
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(AppDataPaths.Combine("cover-thumbs")),
    RequestPath = "/_cover-thumbs"
});
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(AppTranslations).Assembly, typeof(NxReader.Blazor.ReaderPage).Assembly);

app.Run();

public partial class Program;
