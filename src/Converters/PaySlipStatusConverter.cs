/*
 * Shows a PaySlipStatus as its text from PaySlipStatusText.For and passes any other value, null
 * included, through unchanged; ConvertBack throws, and Instance is one shared converter.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using SyreLia.Enums;
using SyreLia.Models;

namespace SyreLia.Converters;

public class PaySlipStatusConverter : IValueConverter
{
    public static readonly PaySlipStatusConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PaySlipStatus status ? PaySlipStatusText.For(status) : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
