/*
 * Plain settings object that SettingsStore writes as JSON; strings start empty, Theme starts at
 * "Light", and RefreshToken may stay null.
 */
namespace SyreLia.Services;

public class AppSettings
{
    public string Theme { get; set; } = "Light";
    public string LastBusiness { get; set; } = string.Empty;
    public string LastEmployee { get; set; } = string.Empty;
    public string LastEmail { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public bool IsEmployee { get; set; }
}
