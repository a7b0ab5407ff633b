/*
 * Shows the current cash register of one unit and posts open-day, deposit and withdrawal
 * operations for it. LoadAsync fetches the register summary through the session's authenticated
 * fetch. Each of the three commands goes through PostAsync, which needs a loaded Summary and a
 * valid amount, then replaces Summary with the register returned by the server. Setting Summary
 * also raises change notifications for the display properties derived from it. Server error codes
 * are mapped to user messages, and failed connections show a generic connection message.
 */
using System.Globalization;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class CashRegisterViewModel : ObservableObject
{
    /// <summary>
    /// The employee and unit ids are fixed at construction; every post sends this employee id, and
    /// every load asks for this unit's register.
    /// </summary>
    private readonly SessionService _session;
    private readonly long _employeeId;
    private readonly long _unitId;

    public CashRegisterViewModel(SessionService session, long employeeId, long unitId)
    {
        _session = session;
        _employeeId = employeeId;
        _unitId = unitId;
    }

    [ObservableProperty]
    private string amountText = string.Empty;

    [ObservableProperty]
    private string note = string.Empty;

    [ObservableProperty]
    private string error = string.Empty;

    [ObservableProperty]
    private string success = string.Empty;

    /// <summary>
    /// The four derived properties read only Summary, so they are refreshed whenever a load or post
    /// replaces it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayOpen))]
    [NotifyPropertyChangedFor(nameof(IsDayClosed))]
    [NotifyPropertyChangedFor(nameof(DeviceTotalText))]
    [NotifyPropertyChangedFor(nameof(RegisterLineText))]
    private CashRegisterSummary? summary;

    public bool IsDayOpen => Summary?.IsDayOpen ?? false;

    /// <summary>
    /// With no summary loaded, both IsDayOpen and IsDayClosed are false.
    /// </summary>
    public bool IsDayClosed => Summary is not null && !Summary.IsDayOpen;

    public string DeviceTotalText => Summary is not null
        ? $"Totali në pajisje: {Summary.Balance:0.00} €"
        : "Totali në pajisje: -";

    public string RegisterLineText => Summary is not null
        ? $"Arka {Summary.Code} {Summary.Name}: {Summary.Balance:0.00} €"
        : string.Empty;

    public async Task LoadAsync()
    {
        Error = string.Empty;
        try
        {
            var res = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, $"api/cash-registers/current?unitId={_unitId}"));

            if (!res.IsSuccessStatusCode)
            {
                // The error body is a bare code, possibly JSON-quoted, so surrounding quotes are
                // trimmed before mapping. For example, "day-not-open" in quotes becomes
                // day-not-open.
                var msg = (await res.Content.ReadAsStringAsync()).Trim('"');
                Error = MapError(msg);
                return;
            }

            Summary = await res.Content.ReadFromJsonAsync<CashRegisterSummary>();
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception)
        {
            Error = "Diçka shkoi gabim.";
        }
    }

    [RelayCommand]
    private Task OpenDayAsync() => PostAsync("open-day", "Dita u çel me sukses.");

    [RelayCommand]
    private Task DepositAsync() => PostAsync("deposit", "Depozita u regjistrua.");

    [RelayCommand]
    private Task WithdrawAsync() => PostAsync("withdraw", "Tërheqja u regjistrua.");

    private async Task PostAsync(string action, string successMessage)
    {
        Error = string.Empty;
        Success = string.Empty;

        // The register id comes from the summary, so posting is refused until LoadAsync has
        // succeeded.
        if (Summary is null)
        {
            Error = "Arka nuk u ngarkua";
            return;
        }

        if (!TryParseAmount(out var amount))
        {
            return;
        }

        try
        {
            // A blank or whitespace-only note is sent as null; otherwise it is sent trimmed.
            var payload = new
            {
                amount,
                employeeId = _employeeId,
                note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()
            };

            // The lambda captures this local, so the request uses the register id read at this
            // point.
            var registerId = Summary.RegisterId;
            var res = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, $"api/cash-registers/{registerId}/{action}")
                {
                    Content = JsonContent.Create(payload)
                });

            await res.Content.ReadAsStringAsync();

            if (res.IsSuccessStatusCode)
            {
                Summary = await res.Content.ReadFromJsonAsync<CashRegisterSummary>();
                // The inputs are cleared only after a successful post, so after an error the user
                // can correct the values and retry.
                AmountText = string.Empty;
                Note = string.Empty;
                Success = successMessage;
            }
            else
            {
                var msg = (await res.Content.ReadAsStringAsync()).Trim('"');
                Error = MapError(msg);
            }
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception ex)
        {
            Error = "Diçka shkoi gabim.";
            Logger.Error(ex.Message);
        }
    }

    private bool TryParseAmount(out decimal amount)
    {
        // A comma is accepted as the decimal separator, so "12,50" parses as 12.50.
        // AllowDecimalPoint permits no sign or thousands separators, so "-5" and "1,000.00" fail,
        // and zero is rejected.
        if (!decimal.TryParse(AmountText.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) || amount <= 0)
        {
            Error = "Shkruani një vlerë më të madhe se 0";
            return false;
        }

        // More than two decimals is rejected. For example, 1.005 rounds to 1.00, which differs
        // from the input, while 1.50 passes.
        if (decimal.Round(amount, 2) != amount)
        {
            Error = "Vlera mund të ketë maksimumi 2 shifra pas presjes";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any unrecognised code, including an empty body, maps to the generic message.
    /// </summary>
    private static string MapError(string code) => code switch
    {
        "invalid-amount" => "Vlera nuk është e vlefshme",
        "note-too-long" => "Shënimi është shumë i gjatë",
        "day-not-open" => "Dita nuk është çelur. Çelni ditën fillimisht.",
        "day-already-open" => "Dita është çelur tashmë",
        "insufficient-funds" => "Nuk ka mjaftueshëm para në arkë",
        "register-not-found" => "Arka nuk është konfiguruar për këtë njësi",
        _ => "Diçka shkoi gabim."
    };
}
