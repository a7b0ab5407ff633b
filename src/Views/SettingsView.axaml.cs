/*
 * Loads its XAML layout, then binds to a SettingsViewModel taken from the service provider.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.ViewModels;
using System;

namespace SyreLia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView(IServiceProvider provider)
    {
        InitializeComponent(true);
        // GetRequiredService throws if SettingsViewModel was never registered.
        DataContext = provider.GetRequiredService<SettingsViewModel>();
    }
}
