/*
 * Sales report results: per-unit totals with best and worst picks, top products with double
 * totals, and integer counts per payment type.
 */
using SyreLia.Enums;
using System.Collections.Generic;

namespace SyreLia.Models;

public record UnitSalesDto(
    long UnitId,
    string Name,
    decimal Total
);

public record UnitRankingDto(
    UnitSalesDto Best,
    UnitSalesDto Worst,
    List<UnitSalesDto> Units
);

public record TopProduct(
    string Name,
    double Total
);

public record TopProductsResponse(
    List<TopProduct> Products
);


public record PaymentTypeDto(
    PaymentType PaymentType,
    int Total);
