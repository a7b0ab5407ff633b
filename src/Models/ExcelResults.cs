/*
 * Result records for two upload operations, each created through static factories that set
 * IsSuccess and either counts or an error message.
 */
namespace SyreLia.Models;

public record UploadResult
{
    public bool IsSuccess { get; init; }
    /// <summary>
    /// Nullable, so failed and cancelled results leave it null while Success sets it.
    /// </summary>
    public int? ProductsUploaded { get; init; }
    public string? ErrorMessage { get; init; }
    public int ProductsSkipped { get; init; }

    public static UploadResult Success(int count, int skipped = 0) =>
        new() { IsSuccess = true, ProductsUploaded = count, ProductsSkipped = skipped };

    /// <summary>
    /// Cancellation is reported as a failure with a fixed message, so IsSuccess alone cannot tell
    /// it apart from Failed.
    /// </summary>
    public static UploadResult Cancelled() =>
        new() { IsSuccess = false, ErrorMessage = "User cancelled" };

    public static UploadResult Failed(string message) =>
        new() { IsSuccess = false, ErrorMessage = message };
}

public record PricesUploadResult
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public int Updated { get; init; }
    public int Inserted { get; init; }
    /// <summary>
    /// The three counts stay zero on failed and cancelled results.
    /// </summary>
    public int Skipped { get; init; }

    public static PricesUploadResult Success(int updated, int inserted, int skipped) =>
        new() { IsSuccess = true, Updated = updated, Inserted = inserted, Skipped = skipped };

    public static PricesUploadResult Cancelled() =>
        new() { IsSuccess = false, ErrorMessage = "User cancelled" };

    public static PricesUploadResult Failed(string message) =>
        new() { IsSuccess = false, ErrorMessage = message };
}
