/*
 * Response record holding the amount reported when a day is closed.
 */
namespace SyreLia.Models
{
    public record CloseDayResponse(
        decimal ClosedAmount);
}
