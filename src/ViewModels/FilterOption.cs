/*
 * Pairs a display label with a typed value, shown by its label alone.
 */
namespace SyreLia.ViewModels;

public sealed record FilterOption<T>(string Label, T Value)
{
    public override string ToString() => Label;
}
