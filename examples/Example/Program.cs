/*
 * Runs the logging library once from the command line: the first argument picks the target and the
 * second the user, then one message per level and the system information are logged and the
 * destinations printed. A first argument containing '=' is taken as a database connection string,
 * and anything else as a pool folder; with no arguments the folder is empty and the user is 1.
 */
using System;
using System.Linq;
using Gartetix.GartetixX.Log;
using log4net;
using log4net.Appender;

// A caller of the library: Example <pool folder or connection string> <user id>
class Program
{
    static void Main(string[] args)
    {
        string lTarget = args.Length > 0 ? args[0] : "";
        string lUserId = args.Length > 1 ? args[1] : "1";

        ErrorLogger lLogger = ErrorLogger.StaticLogger;
        if (lTarget.Contains("="))
        {
            lLogger.InitForGartetixXOnline(ErrorLogLevel.Debug, lTarget, lUserId, true);
        }
        else
        {
            // int.Parse throws for a user id that is not a number, such as "abc".
            lLogger.Init(ErrorLogLevel.Debug, lTarget, int.Parse(lUserId));
        }

        lLogger.Log(ErrorLogLevel.Debug, "Example", "a debug message");
        lLogger.Log(ErrorLogLevel.Info, "Example", "an info message");
        lLogger.Log(ErrorLogLevel.Warn, "Example", "a warning");
        lLogger.Log(ErrorLogLevel.Error, "Example", "an error", new InvalidOperationException("something failed"));
        lLogger.LogSystemInformation(@"C:\Gartetix\gartetix.ini", true, false);

        foreach (FileAppender lAppender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
        {
            Console.WriteLine("Log file: " + lAppender.File);
        }
        if (lLogger.LoggingTarget != null)
        {
            Console.WriteLine("Logged into GartetixLogs of the database " + lLogger.LoggingTarget);
        }
    }
}
