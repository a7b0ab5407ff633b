/*
 * Defines three account kinds, Admin through Client, numbered zero to two by default.
 */
namespace SyreLia.Enums;

public enum AccountTypes
{
    Admin,
    Accountant,
    Client
}
