/*
 * A sold product line identified by product code and barcode, with its creation time defaulting to
 * the current UTC time.
 */
namespace SyreLia.Models;

public class Sale
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductBarCode { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
