/*
 * Stand-in for the Devmasters.Log package: only the logger factory that Client calls.
 */
namespace Devmasters.Log;

public class Logger
{
    public static Logger CreateLogger(string name) => new Logger();
}
