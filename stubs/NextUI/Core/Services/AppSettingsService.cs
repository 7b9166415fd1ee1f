// Stand-in for NextUI.Core.Services' app settings: the user's native and second languages, from
// the configuration keys "AppSettings:NativeLanguage" and "AppSettings:SecondLanguage" (null when
// unset).
using Microsoft.Extensions.Configuration;

namespace NextUI.Core.Services;

public interface IAppSettingsService
{
    string? NativeLanguage { get; }

    string? SecondLanguage { get; }
}

public sealed class AppSettingsService : IAppSettingsService
{
    private readonly IConfiguration _configuration;

    public AppSettingsService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string? NativeLanguage => NullIfBlank(_configuration["AppSettings:NativeLanguage"]);

    public string? SecondLanguage => NullIfBlank(_configuration["AppSettings:SecondLanguage"]);

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
