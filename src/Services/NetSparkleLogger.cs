/*
 * Adapts NetSparkle's ILogger to the app's Logger. The message is formatted with its arguments
 * when any are given and written as an INFO line tagged [NETSPARKLE]. If formatting throws, an
 * ERROR entry is written instead.
 */
namespace SyreLia.Services;


using NetSparkleUpdater.Interfaces;

public sealed class NetSparkleLogger : ILogger
{

    // =========================
    // NetSparkle Logging
    // =========================

    public void PrintMessage(string message, params object[] args)
    {
        try
        {
            var formatted =
                args != null && args.Length > 0
                ? string.Format(message, args)
                : message;

            Logger.Info("[NETSPARKLE] " + formatted);
        }
        catch (Exception ex)
        {
            Logger.Error("[NETSPARKLE] Logging failed: " + ex.Message);
        }
    }
}
