/*
 * Defines three payment kinds, with Combined as a separate value beside Cash and Card.
 */
namespace SyreLia.Enums;

public enum PaymentType
{
    Cash,
    Card,
    Combined
}
