/*
 * Bundles the inputs for a pay slip PDF: the required slip, contact and name text, a description,
 * product lines and a deposit. Text defaults to empty and products to an empty array.
 */
using SyreLia.Models;

namespace SyreLia.Services;

public sealed class PaySlipPdfData
{
    public required PaySlipListItemDto Slip { get; init; }

    public string City { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public string Phone { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the init-only members, BusinessName, UnitName and Description stay settable after
    /// construction.
    /// </summary>
    public string BusinessName { get; set; } = string.Empty;

    public string UnitName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
    public IReadOnlyList<PaySlipProducts> Products { get; init; } = Array.Empty<PaySlipProducts>();

    public decimal Deposit { get; init; } = 0;
}
