using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CyveRel.Tests;

/// <summary>
/// The program's own composition, with settings of the test's own, and the stand-in servers on a
/// loopback port.
/// </summary>
public static class TestApp
{
    public static WebApplicationFactory<Program> Create(IDictionary<string, string?>? settings = null) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
                builder.UseSetting(key, value);
        });

    /// <summary>
    /// Starts the stand-in servers on a free loopback port; dispose to stop them.
    /// </summary>
    public static async Task<(WebApplication Server, string BaseUrl)> StartServersAsync(params string[] args)
    {
        var server = Stubs.Servers.Program.Build([.. args, "--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return (server, server.Urls.First());
    }
}
