/*
 * Sign-in reply: an optional access token and a refresh token.
 */
namespace SyreLia.Services;

public class SignInResponse
{
    public string? AccessToken { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
}
