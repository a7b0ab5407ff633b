/*
 * Holds one nullable access token string that other code can set and read.
 */
namespace SyreLia.Models;

public class AccessTokenHolder
{
    public string? Token { get; set; }
}
