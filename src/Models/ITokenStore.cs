/*
 * Persists a refresh token and an employee flag, and can clear stored tokens.
 */
namespace SyreLia.Models;

public interface ITokenStore
{
    void SaveRefreshToken(string refreshToken);
    string? GetRefreshToken();
    void SaveIsEmployee(bool value);
    bool GetIsEmployee();
    void ClearTokens();
}
