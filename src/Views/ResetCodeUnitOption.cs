/*
 * Pairs a numeric id with a name that starts empty, never null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SyreLia.Services;

namespace SyreLia.Views;

public sealed class ResetCodeUnitOption
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
