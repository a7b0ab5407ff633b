/*
 * Posts a product's stock quantity for a unit through SessionService's authenticated fetch, which
 * covers token refresh, and reports success or the server's error text.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyreLia.Services;

/// <summary>
/// Error is null exactly when Ok is true.
/// </summary>
public record CreateStockResult(bool Ok, string? Error);

public class UnitStockService
{
    private SessionService _session;

    public UnitStockService(SessionService session)
    {
        _session = session;
    }

    public async Task<CreateStockResult> CreateAsync(
        long productId, long unitId, decimal quantity, CancellationToken ct = default)
    {
        var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(
                HttpMethod.Post,
                "api/products/unit-stock")
        {
            Content = JsonContent.Create(new
            {
                productId,
                unitId,
                quantity
            })
        }, ct);

        if (response.IsSuccessStatusCode)
            return new CreateStockResult(true, null);

        // The body is read as text and its surrounding double quotes are trimmed, so a JSON string
        // body such as "Not found" comes back as Not found.
        var error = (await response.Content.ReadAsStringAsync(ct)).Trim('"');
        return new CreateStockResult(false, error);
    }
}
