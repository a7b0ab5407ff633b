/*
 * Revenue result records: a bucket label plus per-time-bucket cash and card totals.
 */
using System;
using System.Collections.Generic;

namespace SyreLia.Models;

public record RevenuePointDto(
    DateTime Bucket,
    decimal CashAmount,
    decimal CardAmount);

public record RevenueResponseDto(
    string Bucket,
    List<RevenuePointDto> Points);
