/*
 * One sale line linking a client name, an optional sale and product, and a payment type.
 */
using SyreLia.Enums;

namespace SyreLia.Models;

public class SaleItem
{
    public string ClientName { get; set; } = string.Empty;
    public Sale? Sale { get; set; }
    public Product? Product { get; set; }

    public PaymentType PaymentType { get; set; }
}
