using System.Text.Json;

namespace SyreLia.ViewModels;

/// <summary>
/// Mbanë lidhjet header-i→njësi përgjithmonë, që pas një importi
/// të suksesshëm kolona e astë me emër të njëjtë ( p.sh. "Qyeti") të lidhet
/// automatikisht pa pytur përdoruesin.
/// </summary>
internal static class UnitLinkStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SyreLia", "unit-links.json");

    public static Dictionary<string, long> Load()
    {
        try
        {
            // A missing file, unreadable file or JSON that parses to null all yield an empty map,
            // so import just asks for every link again.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public static void Save(Dictionary<string, long> links)
    {
        try
        {
            // The folder under application data may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole file is overwritten, so the caller must pass the full set of links it
            // wants kept. Write failures are swallowed; the links are simply not remembered.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(links));
        }
        catch { }
    }
}
