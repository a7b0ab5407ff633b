/*
 * Sale items plus column names, the latter read from the JSON property "columns".
 */
using System.Text.Json.Serialization;

namespace SyreLia.Models;

public class SaleResponse
{
    public List<SaleItem> SalesList { get; set; } = [];
    [JsonPropertyName("columns")] public List<string> ProductColumns { get; set; } = [];
}
