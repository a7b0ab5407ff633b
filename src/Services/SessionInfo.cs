using SyreLia.Enums;

namespace SyreLia.Services;

/// <summary>
/// Session details for a signed-in business owner.
/// </summary>
public class SessionInfo
{
    public AccountTypes AccountType { get; set; }
    public string BusinessName { get; set; } = string.Empty;
}
