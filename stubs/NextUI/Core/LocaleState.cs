// Stand-in for NextUI.Core's locale state: the UI culture name, read first from the
// configuration key "Locale:Culture" (default "en-US"), and changeable at run time.
using Microsoft.Extensions.Configuration;

namespace NextUI.Core;

public interface ILocaleState
{
    string CultureName { get; }

    event Action? Changed;

    void SetCulture(string cultureName);
}

public sealed class LocaleState : ILocaleState
{
    public LocaleState(IConfiguration configuration)
    {
        CultureName = configuration["Locale:Culture"] is { Length: > 0 } culture ? culture : "en-US";
    }

    public string CultureName { get; private set; }

    public event Action? Changed;

    public void SetCulture(string cultureName)
    {
        if (string.Equals(CultureName, cultureName, StringComparison.Ordinal))
        {
            return;
        }

        CultureName = cultureName;
        Changed?.Invoke();
    }
}
