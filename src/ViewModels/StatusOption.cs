/*
 * Pairs a display label with an optional pay slip status value.
 */
using SyreLia.Enums;

namespace SyreLia.ViewModels;

public sealed record StatusOption(string Label, PaySlipStatus? Value);
