namespace SyreLia.Models;

/// <summary>
/// A product's values keyed by spreadsheet column; UnitStock is the stock of the caller's unit.
/// </summary>
public class ProductDto
{
    public long Id { get; set; }
    public Dictionary<string, object> Data { get; set; } = [];
    public decimal UnitStock { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class Product : ProductDto;

public class ProductsResponse
{
    public List<ProductRow> Products { get; set; } = [];
    public IEnumerable<string> Columns { get; set; } = [];
}

public class ProductRow
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<object?> Cells { get; set; } = [];
}
