/*
 * A business unit: id, name, country, city and creation time, with texts defaulting to empty.
 */
namespace SyreLia.Models;

public class Unit
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
