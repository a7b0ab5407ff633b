/*
 * Holds the sign-up fields that SessionService.SignUp posts as JSON; each string defaults to empty
 * rather than null.
 */
namespace SyreLia.Services;

public class SignUpBody
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string InvitationCode { get; set; } = string.Empty;
}
