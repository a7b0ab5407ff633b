/*
 * An immutable product choice, with a subtitle that joins its code and barcode.
 */
namespace SyreLia.Models;

public record ProductPickItem(long Id, string Name, string Code, string Barcode)
{
    public string Subtitle => $"Kodi: {Code}   Barkodi: {Barcode}";
}
