/*
 * Holds a client's identity, code, location, contact details and creation time; Name defaults to
 * empty and the other text fields may be null.
 */
namespace SyreLia.Models;

/// <summary>
/// Id 0 stands for the walk-in client.
/// </summary>
public class ClientDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? UniqueNumber { get; set; }
    public DateTime CreatedAt { get; set; }
}
