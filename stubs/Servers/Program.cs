// Stand-in servers: one small web program on loopback standing in for the outside servers the app
// talks to (sign-in and sync data server, the OpenAI-compatible chat endpoint, the Gutenberg site
// and Gutendex). Each area maps its endpoints from a file of its own.
namespace Stubs.Servers;

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the stand-in servers; tests start it on a loopback port of their own.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        app.MapGet("/", () => "CyveRel stand-in servers");
        app.MapChat();
        app.MapSignIn();
        app.MapGutenberg();
        app.MapSyncData();

        return app;
    }
}
