/*
 * Carries a start and end hour with a jagged grid of double values.
 */
namespace SyreLia.Models
{
    public record HeatmapDto(int StartHour, int EndHour, double[][] Values);
}
