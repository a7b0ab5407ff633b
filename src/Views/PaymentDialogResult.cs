/*
 * Value record holding the chosen payment type, change, invoice discount and optional cash and
 * card amounts.
 */
using SyreLia.Enums;

namespace SyreLia.Views;
public sealed record PaymentDialogResult(
    PaymentType PaymentType,
    double? Change,
    decimal InvoiceDiscount,
    double? CashAmount = null,
    double? CardAmount = null
);
