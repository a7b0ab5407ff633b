using SyreLia.Models;

namespace SyreLia.Services;

/// <summary>
/// Keeps the refresh token and the employee flag in the settings file, beside the theme.
/// </summary>
public class TokenStore : ITokenStore
{
    public void SaveRefreshToken(string refreshToken) => Update(s => s.RefreshToken = refreshToken);

    public string? GetRefreshToken() => SettingsStore.Load().RefreshToken;

    public void SaveIsEmployee(bool value) => Update(s => s.IsEmployee = value);

    public bool GetIsEmployee() => SettingsStore.Load().IsEmployee;

    public void ClearTokens() => Update(s => { s.RefreshToken = null; s.IsEmployee = false; });

    private static void Update(Action<AppSettings> change)
    {
        var settings = SettingsStore.Load();
        change(settings);
        SettingsStore.Save(settings);
    }
}
