/*
 * Pairs a display label with a three-state value: true, false or null.
 */
namespace SyreLia.ViewModels;

public sealed record ExportOption(string Label, bool? Value);
