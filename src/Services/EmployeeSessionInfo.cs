/*
 * Holds an employee's session as SessionService reads it from JSON, and feeds that service's
 * BusinessName when no regular session is present.
 */
namespace SyreLia.Services;

public class EmployeeSessionInfo
{
    public string Username { get; set; } = string.Empty;
    public long Id { get; set; }
    public EmployeeType Type { get; set; }
    public long? UnitId { get; set; }
    public string BusinessName { get; set; } = string.Empty;
}
