/*
 * Builds the real Program host and checks that every service registered from the app's own
 * namespaces resolves, with build-time and scope validation turned on. It also checks that two
 * page routes answer with 200.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class ProgramTests
{
    [Fact]
    public void Composition_ResolvesEveryRegisteredService()
    {
        IServiceCollection? registered = null;
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseDefaultServiceProvider(options =>
            {
                options.ValidateOnBuild = true;
                options.ValidateScopes = true;
            });
            // Captures the service collection, so the test can list every registered service type.
            builder.ConfigureTestServices(services => registered = services);
        });

        // Resolving from a scope lets scoped services resolve while ValidateScopes is on.
        using var scope = factory.Services.CreateScope();
        // Open generic types are skipped because they cannot be resolved directly; framework types
        // are left out by IsAppType.
        var appTypes = registered!
            .Select(d => d.ServiceType)
            .Where(t => !t.ContainsGenericParameters && IsAppType(t))
            .Distinct();
        foreach (var type in appTypes)
            Assert.All(scope.ServiceProvider.GetServices(type), Assert.NotNull);
    }

    [Theory]
    [InlineData("/")]
    [InlineData("/my-library")]
    public async Task Program_ServesPage(string path)
    {
        using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();

        var response = await client.GetAsync(path);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    private static bool IsAppType(Type type) =>
        type.Namespace is { } ns && (ns.StartsWith("CyveRel") || ns.StartsWith("NxReader") || ns.StartsWith("NextUI")
            || ns.StartsWith("NxNlp") || ns.StartsWith("JalvaTia"));
}
