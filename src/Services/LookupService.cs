/*
 * Fetches employees and units one page at a time and searches products, all through the session's
 * authenticated fetch. Endpoints are chosen by whether the session is an employee and, for
 * employees, a manager. The single-page methods clamp the page to at least 1, throw on a
 * non-success status and turn a null JSON body into an empty list. GetAllPagesAsync calls them
 * from page 1 upward and concatenates the results. Product search reads raw JSON rather than a
 * typed model, taking an id and a nested data object from each array element.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SyreLia.Models;

namespace SyreLia.Services;

/// <summary>
/// Loads small reference lookups used by combo pickers (employees, units)
/// and small filtered lists (products by name/code/barcode).
/// </summary>
public class LookupService(SessionService session)
{
    /// <summary>Server page size.</summary>
    private const int PageSize = 50;

    /// <summary>
    /// False for a non-employee session and for a null EmployeeSession, because the
    /// null-conditional comparison then yields false.
    /// </summary>
    private bool IsManager => session.IsEmployee && session.EmployeeSession?.Type == EmployeeType.Manager;

    /// <summary>One employees page. Page must be ≥ 1.</summary>
    public async Task<IReadOnlyList<Employee>> GetEmployeesAsync(int page,
        CancellationToken ct = default)
    {
        if (page < 1) page = 1;
        var url = IsManager ? $"api/employees/manager?page={page}" : $"api/employees?page={page}";
        var response = await session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<Employee>>(ct)) ?? [];
    }

    /// <summary>One units page. Page must be ≥ 1.</summary>
    public async Task<IReadOnlyList<Unit>> GetUnitsAsync(int page,
        CancellationToken ct = default)
    {
        if (page < 1) page = 1;
        var url = session.IsEmployee ? $"api/units/employee?page={page}" : $"api/units?page={page}";
        var response = await session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<Unit>>(ct)) ?? [];
    }

    /// <summary>Every employee: walks pages until a short page comes back.</summary>
    public Task<List<Employee>> GetAllEmployeesAsync(CancellationToken ct = default)
        => GetAllPagesAsync(GetEmployeesAsync, ct);

    /// <summary>Every unit: walks pages until a short page comes back.</summary>
    public Task<List<Unit>> GetAllUnitsAsync(CancellationToken ct = default)
        => GetAllPagesAsync(GetUnitsAsync, ct);

    private static async Task<List<T>> GetAllPagesAsync<T>(
        Func<int, CancellationToken, Task<IReadOnlyList<T>>> fetchPage, CancellationToken ct)
    {
        var all = new List<T>();
        // The loop ends only at a page shorter than PageSize. For example, pages of 50, 50 and 12
        // give 112 items in three requests, while exactly 100 items still need a third request
        // that comes back empty.
        for (var page = 1 ;; page++)
        {
            var batch = await fetchPage(page, ct);
            all.AddRange(batch);
            if (batch.Count < PageSize) break;
        }
        return all;
    }

    /// <summary>Products matching a name/code/barcode fragment.</summary>
    public async Task<IReadOnlyList<ProductPickItem>> SearchProductsAsync(
        string query, CancellationToken ct = default)
    {
        var response = await session.FetchWithAuthAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"api/products/pos-search?page=1&query={Uri.EscapeDataString(query)}"), ct);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var items = new List<ProductPickItem>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // A missing or JSON-null field becomes an empty string. Any other value, numbers
            // included, is turned into text by ToString, so a numeric barcode still comes back as
            // a string.
            static string Str(string key, JsonElement data)
                => data.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
                    ? v.ToString() : "";

            // Both id and data are required: a missing property makes GetProperty throw
            // KeyNotFoundException, and an id that is not an integer makes GetInt64 throw.
            var id = element.GetProperty("id").GetInt64();
            var data = element.GetProperty("data");
            items.Add(new ProductPickItem(id, Str("Emri", data), Str("Kodi", data), Str("Barkodi", data)));
        }
        return items;
    }
}
