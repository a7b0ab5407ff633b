/*
 * Maps an expanded flag to a down arrow when the value is a boxed true and to a right arrow
 * otherwise, null included; ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SyreLia.Converters;

public class ExpandArrowConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "▾" : "▸";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
