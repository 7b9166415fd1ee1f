// Stand-in for NextUI.App's settings page configuration: the extra groups an app adds to the
// settings page.
using Microsoft.AspNetCore.Components;

namespace NextUI.App;

public interface ISettingsPageConfiguration
{
    RenderFragment? AdditionalGroups { get; }
}

public sealed class SettingsPageConfiguration : ISettingsPageConfiguration
{
    public RenderFragment? AdditionalGroups { get; set; }

    /// <summary>
    /// A fragment that renders one TComponent with no parameters.
    /// </summary>
    public static RenderFragment RenderComponent<TComponent>() where TComponent : IComponent => builder =>
    {
        builder.OpenComponent<TComponent>(0);
        builder.CloseComponent();
    };
}
