/*
 * Defines five status values; with no explicit numbers, InWarehouse is zero and Finished is four.
 */
namespace SyreLia.Enums;

public enum PaySlipStatus
{
    InWarehouse,
    InDelivery,
    Returned,
    Cancelled,
    Finished
}
