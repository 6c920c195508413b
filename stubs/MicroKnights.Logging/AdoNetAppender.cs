// Stand-in for the MicroKnights.Log4NetAdoNetAppender package, which is not served here.
// It offers the members that ErrorLogger calls and hands the work to log4net's own AdoNetAppender.
namespace MicroKnights.Logging
{
    public class AdoNetAppender : log4net.Appender.AdoNetAppender
    {
    }

    public class AdoNetAppenderParameter : log4net.Appender.AdoNetAppenderParameter
    {
    }
}
