using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels;

/// <summary>
/// Data of the "Statistikat" screen. The charts are drawn by AnalyticsView when these properties
/// change; a DTO whose request fails stays null and its chart is drawn empty.
/// </summary>
public partial class AnalyticsViewModel : ObservableObject
{
    readonly SessionService _session;

    public AnalyticsViewModel(SessionService session)
    {
        _session = session;
        // Started without awaiting; LoadAsync reports its own failures through Error.
        _ = LoadAsync();
    }

    [ObservableProperty] private RevenueResponseDto? revenue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BestUnitText), nameof(WorstUnitText))]
    private UnitRankingDto? units;

    [ObservableProperty] private TopProductsResponse? topProducts;
    [ObservableProperty] private PaymentTypeResponse? paymentTypes;
    [ObservableProperty] private HeatmapDto? heatmap;
    [ObservableProperty] private bool loading;
    [ObservableProperty] private string error = string.Empty;

    public string BestUnitText =>
        Units?.Best is { } best ? $"Njësia më e mirë: {best.Name} ({best.Total:0.00})" : string.Empty;

    public string WorstUnitText =>
        Units?.Worst is { } worst ? $"Njësia më e dobët: {worst.Name} ({worst.Total:0.00})" : string.Empty;

    [RelayCommand]
    public async Task Refresh()
    {
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Calls that overlap a running load are dropped rather than queued.
        if (Loading) return;

        Loading = true;
        Error = string.Empty;

        try
        {
            Revenue = await GetAsync<RevenueResponseDto>("api/analytics/revenue");
            Units = await GetAsync<UnitRankingDto>("api/analytics/units");
            TopProducts = await GetAsync<TopProductsResponse>("api/analytics/top-products");
            PaymentTypes = await GetAsync<PaymentTypeResponse>("api/analytics/payment-types");
            Heatmap = await GetAsync<HeatmapDto>("api/analytics/heatmap");
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception)
        {
            Error = "Diçka shkoi gabim!";
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// A non-success status sets Error and returns null, so the remaining requests still run.
    /// </summary>
    async Task<T?> GetAsync<T>(string url) where T : class
    {
        using var res = await _session.FetchWithAuthAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url));

        if (!res.IsSuccessStatusCode)
        {
            Error = "Nuk mund të ngarkoheshin statistikat";
            return null;
        }

        return await res.Content.ReadFromJsonAsync<T>();
    }
}
