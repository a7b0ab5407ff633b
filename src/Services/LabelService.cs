/*
 * Maps a PaymentType to its display label, and any value outside the three handled cases falls
 * back to the enum member's own name.
 */
using SyreLia.Enums;

namespace SyreLia.Services;

public static class LabelService
{
    public static string GetPaymentType(PaymentType type)
    {
        return type switch
        {
            PaymentType.Cash => "Para në dorë",
            PaymentType.Card => "Kartë",
            PaymentType.Combined => "E kombinuar",
            _ => type.ToString()
        };
    }
}
