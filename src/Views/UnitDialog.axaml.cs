/*
 * An in-app modal panel for creating or editing a unit by name, country and city. ShowAsync fills
 * the fields, shows the control and returns a task that completes with true once the server
 * accepts a save, or false on cancel. Saving validates the input, then sends POST for a new unit
 * or PATCH for an existing one to api/units through the session's authenticated fetch. Plain-text
 * server reasons are turned into messages in the error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SyreLia.Constants;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

/// <summary>
/// Në-app modal dialog për shtim/ndryshim njësie.
/// </summary>
public partial class UnitDialog : UserControl
{
    public UnitDialog()
    {
        InitializeComponent();
        // Stays hidden until ShowAsync is called.
        IsVisible = false;
        CountryCombo.ItemsSource = Countries.AllowedCountries;
    }

    /// <summary>
    /// Completed by OnCancelClick with false or OnSaveClick with true; recreated on each ShowAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;   // true = ruajtur, false = anuluar
    private SessionService? _session;
    private UnitRowDisplay? _existing;

    /// <summary>Tregohet modal-i. Kthen true nëse përdoruesi ruajti (serveri e ka ruajtur njësinë).</summary>
    public Task<bool> ShowAsync(UnitRowDisplay? existing, SessionService session)
    {
        _existing = existing;
        _session = session;

        TitleText.Text = existing is null ? "Njësi e re" : "Ndrysho njësinë";
        HideError();
        SetBusy(false);

        NameBox.Text = existing?.Name ?? string.Empty;
        // With exactly one allowed country, a new unit starts with that country preselected.
        CountryCombo.SelectedItem = existing?.Country ?? (Countries.AllowedCountries.Count == 1 ? Countries.AllowedCountries[0] : null);
        PopulateCities();
        // Set after PopulateCities, because that call clears the city selection.
        CityCombo.SelectedItem = existing?.City;

        IsVisible = true;
        // Continuations run asynchronously, so the caller's code after the await does not run
        // inline inside the click handler that sets the result.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        NameBox.Focus();
        return _tcs.Task;
    }

    private void OnCountryChanged(object? sender, SelectionChangedEventArgs e) => PopulateCities();

    private void PopulateCities()
    {
        // Only "Kosovë" has a city list. Any other country gives an empty list, so no city can be
        // picked and saving stops at the city check.
        var cities = CountryCombo.SelectedItem is "Kosovë" ? Countries.KosovoCities : new List<string>();
        CityCombo.ItemsSource = cities.ToList();
        CityCombo.SelectedItem = null;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        _tcs?.TrySetResult(false);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var name = (NameBox.Text ?? string.Empty).Trim();
        // Checked after trimming, so "A " becomes "A" (length 1) and is rejected.
        if (name.Length < 2)
        {
            ShowError("Emri duhet të ketë të paktën 2 karaktere.");
            return;
        }
        var country = CountryCombo.SelectedItem as string;
        if (country is null)
        {
            ShowError("Ju lutem zgjidhni shtetin.");
            return;
        }
        var city = CityCombo.SelectedItem as string;
        if (city is null)
        {
            ShowError("Ju lutem zgjidhni qytetin.");
            return;
        }

        HideError();
        // Disables both buttons for the request; the finally block re-enables them on success,
        // error or exception.
        SetBusy(true);
        try
        {
            var err = await SaveUnitAsync(name, country, city);
            if (err is not null)
            {
                ShowError(err);
                return;
            }

            // Only a successful save closes the dialog. Error paths return earlier and leave it
            // open with the message shown.
            IsVisible = false;
            _tcs?.TrySetResult(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a user-facing message. It never throws the caught
    /// exceptions to the caller.
    /// </summary>
    private async Task<string?> SaveUnitAsync(string name, string country, string city)
    {
        if (_session is null)
        {
            return "Session-i nuk është inicializuar.";
        }

        try
        {
            var existing = _existing;
            // A new unit is sent with id 0 and an empty prevName; an edit carries the existing Id
            // and its old Name.
            var method = existing is null ? HttpMethod.Post : HttpMethod.Patch;
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(method, "api/units")
            {
                Content = JsonContent.Create(new
                {
                    id = existing?.Id ?? 0,
                    name = name,
                    prevName = _existing?.Name ?? string.Empty,
                    country = country,
                    city = city
                }),
            });

            if (response.IsSuccessStatusCode)
            {
                return null;
            }

            // Backend kthen reason si plain text.
            var raw = (await response.Content.ReadAsStringAsync()).Trim();
            Logger.HttpError(method.ToString(), "api/units", response.StatusCode.ToString(), raw);
            // Known reason strings get specific messages, and any other body gets a generic one.
            return raw switch
            {
                "invalid-country" => "Shteti nuk është valid",
                "invalid-city" => "Qyteti nuk është valid",
                "unit-not-found" => "Njësia nuk u gjet",
                _ => "Diçka shkoi gabim gjatë ruajtjes"
            };
        }
        catch (HttpRequestException)
        {
            // Transport failures surface as a connection message instead of propagating.
            return "Nuk ka lidhje me internetin";
        }
        catch (Exception)
        {
            return "Diçka shkoi gabim!";
        }
    }

    private void SetBusy(bool busy)
    {
        SaveButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void HideError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.IsVisible = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter only saves while SaveButton is enabled, so pressing it during a running request
        // does not start a second save.
        if (e.Key == Key.Enter && SaveButton.IsEnabled)
        {
            OnSaveClick(this, new RoutedEventArgs());
        }
        base.OnKeyDown(e);
    }
}
