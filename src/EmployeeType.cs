/*
 * Defines three employee kinds as a plain enum, numbered zero to two.
 */
using SyreLia.Services;

public enum EmployeeType
{
    Regular,
    Manager,
    FinanceClerk
}
