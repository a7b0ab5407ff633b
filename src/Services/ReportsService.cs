/*
 * Requests a sales report by POSTing the filter as JSON to api/reports/sales through the session's
 * authenticated fetch, then reads the reply as a SalesReportDto.
 */
using System.Net.Http.Json;
using SyreLia.Models;

namespace SyreLia.Services;

public class ReportsService
{
    private readonly SessionService _session;

    public ReportsService(SessionService session)
    {
        _session = session;
    }

    public async Task<SalesReportDto> GetSalesReportAsync(SalesReportBody filter)
    {
        var response = await _session.FetchWithAuthAsync(() =>
            new HttpRequestMessage(HttpMethod.Post, "api/reports/sales")
            {
                Content = JsonContent.Create(filter)
            });
        // A non-success status throws here, before any attempt is made to read the body.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<SalesReportDto>())!;
    }
}
