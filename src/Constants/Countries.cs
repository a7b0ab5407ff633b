/*
 * Holds the fixed country and city lists used to validate location input; a city passes only when
 * it is paired with the single allowed country.
 */
using System.Collections.Generic;

namespace SyreLia.Constants;

public class Countries
{
    public const string Kosovo = "Kosovë";
    public static readonly List<string> AllowedCountries = [Kosovo];

    public static readonly List<string> KosovoCities =
    [
        "Prishtinë", "Prizren", "Ferizaj", "Gjilan", "Pejë", "Gjakovë",
        "Mitrovicë e Jugut", "Mitrovicë e Veriut", "Vushtrri", "Podujevë",
        "Fushë Kosovë", "Obiliq", "Lipjan", "Drenas", "Graçanicë",
        "Shtërpcë", "Suharekë", "Rahovec", "Deçan", "Junik",
        "Dragash", "Mamushë", "Istog", "Klinë", "Skënderaj",
        "Viti", "Kamenicë", "Kaçanik", "Hani i Elezit", "Novobërdë",
        "Shtime", "Kllokot", "Partesh", "Ranillug", "Zubin Potok",
        "Zveçan", "Leposaviq", "Malishevë"
    ];

    public static bool IsValidCountry(string country) => AllowedCountries.Contains(country);

    /// <summary>
    /// Matching uses List.Contains with default string equality, so case and diacritics must match
    /// exactly, e.g. "Prishtine" without ë fails.
    /// </summary>
    public static bool IsValidCity(string country, string city)
        => country == Kosovo && KosovoCities.Contains(city);
}
