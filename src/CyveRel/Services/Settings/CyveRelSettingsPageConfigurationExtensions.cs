/*
 * Registers one shared settings-page configuration that adds the local library settings group to
 * the settings page. The factory runs when the configuration is first resolved, and the same
 * collection is returned for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.App;
using CyveRel.Components.Settings;

namespace CyveRel.Services.Settings;

public static class CyveRelSettingsPageConfigurationExtensions
{
    public static IServiceCollection AddCyveRelSettingsPageConfiguration(this IServiceCollection services)
    {
        services.AddSingleton<ISettingsPageConfiguration>(_ => new SettingsPageConfiguration
        {
            AdditionalGroups = SettingsPageConfiguration.RenderComponent<CyveRelLocalLibrarySettingsGroup>(),
        });

        return services;
    }
}
