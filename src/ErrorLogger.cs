using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using MicroKnights.Logging;
using Microsoft.Win32;

namespace Gartetix.GartetixX.Log
{
    /// <summary>
    /// Class for logging errors, warning, information and debug information which may not result in an 
    /// error.
    /// </summary>
    public class ErrorLogger
    {
        #region Variables
        private static ErrorLogger _staticLogger = null;
        private static string _staticLoggingPath = null;
        private static int _staticUserID = 0;
        private static string _staticUserGUID = Guid.Empty.ToString();
        private static ErrorLogLevel _staticLogLevel = ErrorLogLevel.Debug;

        private string _loggingTarget;
        #endregion

        public static ErrorLogger StaticLogger
        {
            get
            {
                if (_staticLogger == null)
                {
                    // The singleton is only initialized when a path was stored by an earlier Init
                    // on it; otherwise the caller has to call Init.
                    _staticLogger = new ErrorLogger();

                    if (!string.IsNullOrWhiteSpace(_staticLoggingPath))
                    {
                        _staticLogger.Init(_staticLogLevel, _staticLoggingPath, _staticUserID);
                    }
                }

                return _staticLogger;
            }
        }

        public string LoggingTarget
        {
            get
            {
                return _loggingTarget;
            }
            set
            {
                _loggingTarget = value;
            }
        }

        #region Constructors/Destructors
        /// <summary>
        /// The constructor sets additional log4net parameters 
        /// given.
        /// </summary>
        public ErrorLogger()
        {
            // AppName is a global log4net property shared by all instances, so each new instance
            // overwrites it with the same domain name.
            GlobalContext.Properties["AppName"] = GetAppName();
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Returns the name of the AppDomain in which the current application is hosted
        /// </summary>
        /// <returns></returns>
        private static string GetAppName(bool removeexe = false)
        {
            string lAppName = AppDomain.CurrentDomain.FriendlyName.Replace("vshost.", "");
            if (removeexe)
            {
                lAppName = lAppName.Replace(".exe", "");
            }

            return lAppName;
        }
        #endregion

        #region Variables          
        private readonly ILog _logger = LogManager.GetLogger(typeof(ErrorLogger));
        private Dictionary<string, int> DbConnectionCounter = new Dictionary<string, int>();
        private bool GartetixSupportConnected = false;
        private List<string> SupportErrorList = new List<string>();
        private bool _initialLoggerConnected = false;
        #endregion

        #region Methods
        /// <summary>
        /// Checks whether the log folder of a process exists and is writeable
        /// </summary>
        /// <param name="aFolderName">The folder to check. This is either the pool folder or the custom log folder.
        /// The log file folder is "logs" sub folder</param>
        /// <returns>"true", if folder exists and is writeable else "false"</returns>
        public static bool IsFolderWriteable(string aFolderName)
        {
            bool lIsWriteable = true;
            string lLogFolder = aFolderName;

            // check if logs exists as subfolder
            string lLogsSubfolder = Path.Combine(aFolderName, @"logs");
            // When a "logs" subfolder exists, the probe runs there, because that is where Init
            // puts the log file.
            if (Directory.Exists(lLogsSubfolder))
            {
                lLogFolder = lLogsSubfolder;
            }

            try
            {
                // try to copy a file to the folder                    
                string lTempfile = Path.Combine(lLogFolder, Path.GetRandomFileName());
                // Any failure to create or delete the probe file, including a missing folder or
                // missing rights, counts as not writeable.
                File.WriteAllBytes(lTempfile, new byte[0]);
                File.Delete(lTempfile);
            }
            catch (Exception)
            {
                lIsWriteable = false;
            }

            return lIsWriteable;
        }

        /// <summary>
        /// Creates a log string from the sender and the message 
        /// given.
        /// </summary>
        /// <param name="sender">The caller(sender of log message) of the log method.</param>
        /// <param name="message">the message to log.</param>
        /// <returns>A string containing the log message.</returns>
        private static string BuildLogMessage(object sender, object message)
        {
            // build logger name
            string lLogger = "null";
            // A string sender is used as the logger name as it is; an object sender gives its
            // runtime type name, and null gives "null".
            if (sender is string)
            {
                lLogger = (string)sender;
            }
            else if (sender != null)
            {
                lLogger = sender.GetType().Name;
            }
            // message must not be null; ToString on null throws NullReferenceException.
            string lMessage = message.ToString();

            // Example: sender "Main" with message "x" gives "- Class: <Main> - x".
            return "- Class: <" + lLogger + "> - " + lMessage;
        }

        /// <summary>
        /// Gets a single property of the first WMI object found in the given scope
        /// </summary>
        /// <param name="aQueryScope">query scope</param>
        /// <param name="aQueryName">What is to be Queried</param>
        /// <returns></returns>
        private static string GetComponent(string aQueryScope, string aQueryName)
        {
            // Query WMI for the given scope
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("root\\CIMV2",
                                             "SELECT * FROM " + aQueryScope);

            // Only the first WMI result is used; an empty result gives "".
            foreach (ManagementObject queryObj in searcher.Get())
            {
                return Convert.ToString(queryObj[aQueryName]);
            }
            return "";
        }

        static readonly string[] SizeSuffixes = {"bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};

        /// <summary>
        /// Converts Bytes to a readable format
        /// </summary>
        /// <param name="aBytes"></param>
        /// <returns></returns>
        private static string BytesToString(long aBytes)
        {
            // Negative sizes are formatted as positive with a leading "-". long.MinValue cannot be
            // negated and overflows.
            if (aBytes < 0) return "-" + BytesToString(-aBytes);
            if (aBytes == 0) return "0.0 bytes";

            // mag is the power of 1024 below the value. Example: 1536 gives mag 1 and 1.5, shown
            // as "1.5 KB".
            int mag = (int)Math.Log(aBytes, 1024);
            // 1L << (mag*10) is 1024^mag; at mag 7 and above the shift would need more than 63
            // bits, but long.MaxValue stays below 8 EB, so mag never exceeds 6.
            decimal adjustedSize = (decimal)aBytes / (1L << (mag * 10));

            return string.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
        }

        /// <summary>
        /// Checks whether a user use administrator rights
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            bool lUserIsAdmin = false;
            WindowsIdentity lIdentity = null;

            try
            {
                lIdentity = WindowsIdentity.GetCurrent();
                WindowsPrincipal lPrincipal = new WindowsPrincipal(lIdentity);

                if (lPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    lUserIsAdmin = true;
                }

                return lUserIsAdmin;
            }
            catch (UnauthorizedAccessException)
            {
                lUserIsAdmin = false;
                return lUserIsAdmin;
            }
            catch (Exception)
            {
                lUserIsAdmin = false;
                return lUserIsAdmin;
            }
            finally
            {
                if (lIdentity != null)
                {
                    lIdentity.Dispose();
                }
            }
        }

        #endregion

        #region Logger
        /// <summary>
        /// Write messages to log pool, SQL database or a log file within the temp folder
        /// </summary>
        /// <param name="aLogLevel">The loglevel. Can be Debug, Info, Warn, Error or Fatal</param>
        /// <param name="aSender">The sender of the message. This may be either a string, an object or null</param>
        /// <param name="aMessage">The message to log</param>
        /// <param name="aException">An exception as Exception</param>
        public void Log(ErrorLogLevel aLogLevel, object aSender, object aMessage, Exception aException = null)
        {
            switch (aLogLevel)
            {
                case ErrorLogLevel.Debug:
                    if (aException == null)
                    {
                        _logger.Debug(BuildLogMessage(aSender, aMessage));
                    }
                    else
                    {
                        _logger.Debug(BuildLogMessage(aSender, aMessage), aException);
                    }
                    break;

                // All is logged as Info. With a null sender, Info logs the raw message without the
                // "Class:" prefix, which the startup banner lines depend on.
                case ErrorLogLevel.All:
                case ErrorLogLevel.Info:
                    if (aSender != null)
                    {
                        _logger.Info(BuildLogMessage(aSender, aMessage));
                    }
                    else
                    {
                        _logger.Info(aMessage);
                    }

                    break;

                case ErrorLogLevel.Warn:
                    if (aException == null)
                    {
                        _logger.Warn(BuildLogMessage(aSender, aMessage));
                        // Only warnings and errors are collected for the support dialog, and only
                        // while support is connected; the list is never cleared here, so it grows
                        // for the life of the instance.
                        if (GartetixSupportConnected)
                        {
                            SupportErrorList.Add(string.Format("{0}{1}", DateTime.Now.ToString(), BuildLogMessage(aSender, aMessage)));
                        }
                    }
                    else
                    {
                        _logger.Warn(BuildLogMessage(aSender, aMessage), aException);
                        if (GartetixSupportConnected)
                        {
                            SupportErrorList.Add(string.Format("{0}{1}, {2}", DateTime.Now.ToString(), BuildLogMessage(aSender, aMessage), aException));
                        }
                    }

                    break;

                case ErrorLogLevel.Error:
                    if (aException == null)
                    {
                        _logger.Error(BuildLogMessage(aSender, aMessage));
                        if (GartetixSupportConnected)
                        {
                            SupportErrorList.Add(string.Format("{0}{1}", DateTime.Now.ToString(), BuildLogMessage(aSender, aMessage)));
                        }
                    }
                    else
                    {
                        _logger.Error(BuildLogMessage(aSender, aMessage), aException);
                        if (GartetixSupportConnected)
                        {
                            SupportErrorList.Add(string.Format("{0}{1}, {2}", DateTime.Now.ToString(), BuildLogMessage(aSender, aMessage), aException));
                        }
                    }

                    break;

                case ErrorLogLevel.Fatal:
                    if (aException == null)
                    {
                        _logger.Fatal(BuildLogMessage(aSender, aMessage));
                    }
                    else
                    {
                        _logger.Fatal(BuildLogMessage(aSender, aMessage), aException);
                    }

                    break;

                case ErrorLogLevel.Off:

                    break;

                // Unknown enum values are ignored silently.
                default:
                    return;
            }
        }

        /// <summary>
        /// Details stacktrace exceptions so we don't have to go deep
        /// into stacktrace object
        /// </summary>
        /// <param name="ex"></param>
        private void LogStackTrace(Exception ex)
        {
            // Frame 0 is the frame where the exception was thrown; line and column are 0 when no
            // PDB is available.
            StackTrace stackTrace = new StackTrace(ex, true);
            StackFrame frame = stackTrace.GetFrame(0);
            String lLineInfo = "Line: " + frame.GetFileLineNumber() +
                " Column: " + frame.GetFileColumnNumber();
            _logger.Error("Stacktrace: Error in " + frame.GetMethod() + ": " + lLineInfo);
            _logger.Error("Stacktrace: " + stackTrace.ToString());
        }

        #endregion

        #region Database
        /// <summary>
        /// Hook for tracking opened connections; currently does nothing
        /// </summary>
        /// <param name="aDatabaseConnectionString"></param>
        public static void DbOpen(string aDatabaseConnectionString)
        {
        }

        /// <summary>
        /// Hook for tracking closed connections; currently does nothing
        /// </summary>
        /// <param name="aDatabaseConnectionString"></param>
        public static void DbClose(string aDatabaseConnectionString)
        {
        }
        #endregion

        #region Init Logger for 1. File or 2. Database
        /// <summary>
        /// Initializes the logger and configures log4net for pool server version
        /// and port server version.
        /// </summary>
        /// <param name="aLogLevel">The log4net log level (e.g. error, debug, info) which determines if log message are to be written.</param>
        /// <param name="aPoolFolder">The pool folder or the custom log folder. If the sub folder "logs" of the pool folder exists,
        /// the log file is stored in the "logs" folder. If left empty, the log file is stored in the local temp folder</param>
        /// <param name="aUserId">Must be >-1. if userid <= 0, it is no valid online server session
        /// userid=-1 :Login was noch ok!!!!!!
        /// userid=0 Logger is in Mainmenu</param>
        public void Init(ErrorLogLevel aLogLevel, string aPoolFolder = null, int aUserId = -1)
        {
            // Only the shared instance records its settings, so that StaticLogger can replay Init
            // with the same folder, user and level if the singleton is created again.
            if (this == _staticLogger)
            {
                _staticLoggingPath = aPoolFolder;
                _staticUserID = aUserId;
                _staticLogLevel = aLogLevel;
            }

            Hierarchy lHierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout lPatternLayout = new PatternLayout
            {
                ConversionPattern = "%date [%thread] %-5level %logger - %message%newline"
            };
            lPatternLayout.ActivateOptions();

            string lAppName = GetAppName(removeexe: true);
            string lLogFile = Path.Combine(Path.GetTempPath(), "gartetixX", $"{lAppName}.log");

            // check if logging path exists
            if (!string.IsNullOrEmpty(aPoolFolder) && IsFolderWriteable(aPoolFolder) && (aUserId != -1))
            {
                string lProcessFilePart = "GartetixX";
                // Both admin executables share the "GartetixXAdmin" file prefix; every other
                // application uses "GartetixX".
                if (string.Equals(lAppName, "GartetixXAdmin") || string.Equals(lAppName, @"PM_Admin1"))
                {
                    lProcessFilePart = "GartetixXAdmin";
                }

                // additional log file tasks!
                var lCurrentProcessID = Process.GetCurrentProcess().Id;
                var lAllOpenProcesses = Process.GetProcessesByName("GartetixX").ToList();
                lAllOpenProcesses.AddRange(Process.GetProcessesByName("PMBB30"));
                lAllOpenProcesses.AddRange(Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName));
                // If any other process with a matching name is running, the process id is added to
                // the file name so that two processes never share one rolling file; the current
                // process is excluded by id.
                if (lAllOpenProcesses.Where(p => !(p.Id == lCurrentProcessID)).ToList().Any())
                {
                    // Example: user 42 in process 1234 writes to
                    // <pool>\logs\GartetixX_42_1234.log; a lone process writes to
                    // GartetixX_42.log.
                    lLogFile = Path.Combine(aPoolFolder, $@"logs\{lProcessFilePart}_{aUserId}_{lCurrentProcessID}.log");
                }
                else
                {
                    lLogFile = Path.Combine(aPoolFolder, $@"logs\{lProcessFilePart}_{aUserId}.log");
                }
            }

            // create folder if it did not exist before
            if (!Directory.Exists(Path.GetDirectoryName(lLogFile)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lLogFile));
            }

            // User 0 marks the main-menu logger; a later Init with a real user id (>0) clears the
            // flag again. An id of -1 leaves it unchanged.
            if (aUserId == 0)
            {
                _initialLoggerConnected = true;
            }
            else if (_initialLoggerConnected && aUserId > 0)
            {
                _initialLoggerConnected = false;
            }
            
            // Set file appender
            lHierarchy.Root.RemoveAllAppenders();
            // RemoveAllAppenders runs just above, so this count is always 0 and the file appender
            // is always rebuilt; the flag only matters through the startup-banner check further
            // down.
            bool lFileLoggingAlreadyActive = lHierarchy.Root.Appenders.Count >= 1;
            if (!lFileLoggingAlreadyActive)
            {
                RollingFileAppender fileAppender = new RollingFileAppender
                {
                    AppendToFile = true,
                    File = lLogFile,
                    Layout = lPatternLayout,
                    MaxSizeRollBackups = 10,
                    MaximumFileSize = "10MB",
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    StaticLogFileName = true,
                    LockingModel = new FileAppender.MinimalLock()
                };
                fileAppender.ActivateOptions();
                lHierarchy.Root.AddAppender(fileAppender);
                // This Info level is temporary; SetLogLevel below replaces it with the requested
                // level.
                lHierarchy.Root.Level = log4net.Core.Level.Info;
                lHierarchy.Configured = true;
            }
            
            SetLogLevel(aLogLevel);

            // The startup banner is written only for a real user session (id > 0), so the -1 and 0
            // phases of login leave no banner.
            if (!lFileLoggingAlreadyActive && aUserId > 0)
            {
                // write messages to log
                Log(ErrorLogLevel.Info, null, "Starting application: " + GetAppName(removeexe: false));
                Log(ErrorLogLevel.Info, null, "Product-Name: " + Application.ProductName);
                Log(ErrorLogLevel.Info, null, "Product-Version: " + Application.ProductVersion);
                // Password values in the command line are masked up to the next ';', so a
                // connection string passed as an argument does not reach the log in clear text.
                Regex passFilter = new Regex(@"Password=([^;]+)", RegexOptions.IgnoreCase);
                string cmdlineclean = passFilter.Replace(Environment.CommandLine, "Password=********");
                Log(ErrorLogLevel.Info, null, "Commandline args:" + cmdlineclean);
            }
        }

        /// <summary>
        /// Initializes the logger and configures log4net for port server version
        /// the logging path is the temp dir writing in to file
        /// PROMANS PROPRIETORY CODE due to the strange web connection settings....
        /// </summary>
        /// <param name="aLogLevel"></param>
        /// <param name="aConnectionString"></param>
        /// <param name="aUserId"></param>
        /// <param name="aAlternativeLoggerName">Allows to overrite the ADO.NET logger name output, this can be useful if you have multiple instances log to the same database</param>
        public void InitForGartetixXOnline(ErrorLogLevel aLogLevel, string aConnectionString, string aUserId, bool aLogInitInfo = false, string aAlternativeLoggerName = "")
        {
            // GartetixX Online Logging
            try
            {
                // The catalog name of the connection string becomes LoggingTarget; an invalid
                // connection string throws here, before any appenders are removed.
                SqlConnectionStringBuilder lSQLConnectionStringBuilder = new SqlConnectionStringBuilder(aConnectionString);
                LoggingTarget = lSQLConnectionStringBuilder.InitialCatalog;
                Hierarchy lHierarchy = (Hierarchy)LogManager.GetRepository();
                lHierarchy.Root.RemoveAllAppenders();
                _staticUserGUID = aUserId;

                // An alternative name is built into the SQL as a quoted literal with ' doubled,
                // and so replaces the @logger parameter. The @logger parameter must then be left
                // out, as is done below.
                string lLoggerName = "@logger";
                if (!string.IsNullOrEmpty(aAlternativeLoggerName))
                {
                    lLoggerName = $"'{aAlternativeLoggerName.Replace("'", "''")}'";
                }

                // PMONLINE: nothing wrong with PMONLINE - the connection is opened/closed within a short time frame
                // NOT openening and closing the database connection caused: SqlConnection.GetOpenConnection() was retrieved when multiple threads were simultaneously accessing one SqlConnection object. This is not a supported scenario
                Logging_Table_Create_if_not_Exists(aConnectionString);
                MicroKnights.Logging.AdoNetAppender adoNetAppender = new MicroKnights.Logging.AdoNetAppender
                {
                    ConnectionString = aConnectionString,
                    BufferSize = 1,
                    Threshold = log4net.Core.Level.Info,
                    ConnectionType = typeof(System.Data.SqlClient.SqlConnection).AssemblyQualifiedName,
                    CommandText = $"INSERT INTO GartetixLogs ([Date], [Thread], [LogLevel], [Logger], [Message], [Exception], [UserID]) VALUES (@log_date, @thread, @log_level, " + lLoggerName + $", @message, @exception, '{aUserId?.Replace("'", "''")}')",
                   
                };
                
 
                 adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                {
                    ParameterName = "@log_date",
                    DbType = System.Data.DbType.DateTime,
                    Layout = new RawTimeStampLayout()
                });

                 adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                {
                    ParameterName = "@thread",
                    DbType = System.Data.DbType.String,
                    Size = 255,
                    Layout = new Layout2RawLayoutAdapter(new PatternLayout("%thread"))
                });

                 adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                {
                    ParameterName = "@log_level",
                    DbType = System.Data.DbType.String,
                    Size = 50,
                    Layout = new Layout2RawLayoutAdapter(new PatternLayout("%level"))
                });

                // only add if its null or empty, if an alternative loggername is provided it does not need this parameter in the query
                if (string.IsNullOrEmpty(aAlternativeLoggerName))
                {
                     adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                    {
                        ParameterName = "@logger",
                        DbType = System.Data.DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%logger"))
                    });
                }
                adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                {
                    ParameterName = "@message",
                    DbType = System.Data.DbType.String,
                    Size = 4000,
                    Layout = new Layout2RawLayoutAdapter(new PatternLayout("%message"))
                });
                
                adoNetAppender.AddParameter(new MicroKnights.Logging.AdoNetAppenderParameter
                {
                    ParameterName = "@exception",
                    DbType = System.Data.DbType.String,
                    Size = 2000,
                    Layout = new Layout2RawLayoutAdapter(new ExceptionLayout())
                });
                
                adoNetAppender.ActivateOptions();

                // The Info level is temporary; SetLogLevel applies the requested level straight
                // after the appender is added.
                lHierarchy.Root.Level = log4net.Core.Level.Info;
                lHierarchy.Root.AddAppender(adoNetAppender);
                lHierarchy.Configured = true;

                SetLogLevel(aLogLevel, lHierarchy);

                if (aLogInitInfo)
                {
                    Log(ErrorLogLevel.Info, null, "Starting application: " + GetAppName(removeexe: false));
                    Log(ErrorLogLevel.Info, null, "Product-Name: " + Application.ProductName);
                    Log(ErrorLogLevel.Info, null, "Product-Version: " + Application.ProductVersion);

                    // Only the first IPv4 address is logged; with none, the value after
                    // "IPAddress: " is empty.
                    IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                    Log(ErrorLogLevel.Info, null, "IPAddress: " + host.AddressList.FirstOrDefault(s => s.AddressFamily == AddressFamily.InterNetwork)?.ToString());

                    Regex passFilter = new Regex(@"Password=([^;]+)", RegexOptions.IgnoreCase);
                    string cmdlineclean = passFilter.Replace(Environment.CommandLine, "Password=********");
                    Log(ErrorLogLevel.Info, null, "Commandline args:" + cmdlineclean);
                }
            }
            catch (Exception ex)
            {
                throw ex;    
            }
        }
        /// <summary>
        /// Initializes the logger and configures log4net for port server version
        /// GartetixX Online Logging
        /// </summary>
        /// <param name="clientAssembly">The clientAssembly parameter is just a dummy for now, the initialization is totally hardcoded in this method (Better: Instead of a Dummy it could be used to know from which App the logger was initalized...)</param>
        /// <param name="logPath">Not needed for GartetixX because logpath is retrieved from Webconfig</param>
        /// <param name="username">GartetixX Username</param>
        /// <param name="aAlternativeLoggerName">Allows to overrite the ADO.NET logger name output, this can be useful if you have multiple instances log to the same database</param>
        public void Init(Assembly clientAssembly, string logPath = "", string username = "", string aAlternativeLoggerName = "")
        {
            Hierarchy lHierarchy = (Hierarchy)LogManager.GetRepository();
            // Setup runs only when log4net is not configured or has no appenders; once an appender
            // exists, later calls do nothing.
            if (!lHierarchy.Configured || (lHierarchy.Root.Appenders.Count <= 0))
            {
                Assembly lClientAssembly = null;
                string lClientAssemblyName = "";

                if (clientAssembly != null)
                {
                    lClientAssembly = clientAssembly;
                }
                else
                {
                    lClientAssembly = Assembly.GetExecutingAssembly();
                    // A null assembly is rejected; only GartetixXConnectionServer is supported by
                    // the branches below.
                    throw new NotSupportedException();
                }


                string lLoggingLevel = "";

                // log connectionstring
                lClientAssemblyName = lClientAssembly.GetName().Name;

                if (lClientAssemblyName == "GartetixXConnectionServer")
                {
                    try
                    {
                        ResourceManager rm = new ResourceManager("Gartetix.GartetixX.ConnectionServer.Properties.Resources", lClientAssembly);
                        // The LogLevel resource takes precedence; the app setting "LogLevel" is
                        // read when the resource gives "" or has no LogLevel entry. A missing
                        // resource is logged and the code falls through to the app setting.
                        lLoggingLevel = rm.GetString("LogLevel");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.ToString() + " " + ex.Message);
                    }

                }
                else
                {
                    throw new NotSupportedException();
                }


                if (lClientAssemblyName == "GartetixXConnectionServer")
                {
                    string lCreateTable = System.Configuration.ConfigurationManager.AppSettings["PM70CreateTable"];
                    if (string.IsNullOrEmpty(lLoggingLevel))
                    {
                        lLoggingLevel = System.Configuration.ConfigurationManager.AppSettings["LogLevel"];
                    }

                    string lConnect = "";

                    if (lClientAssemblyName == "GartetixXConnectionServer")
                    {
                        // The indexer returns null for a missing connection string name, so a
                        // missing entry throws NullReferenceException here.
                        lConnect = System.Configuration.ConfigurationManager.ConnectionStrings["GartetixXConnectionServer_Connectionstring"].ConnectionString;
                    }
                    else
                    {
                        _logger.Error("no Connectionstring found for this Assemlby!!! " + lClientAssemblyName);
                        throw new ApplicationException("no Connectionstring found for this Assemlby!!! " + lClientAssemblyName);
                    }

                    string lLoggerName = "@logger";
                    if (!string.IsNullOrEmpty(aAlternativeLoggerName))
                    {
                        lLoggerName = $"'{aAlternativeLoggerName.Replace("'", "''")}'";
                    }

                    lHierarchy.Root.RemoveAllAppenders();
                    log4net.Appender.AdoNetAppender appender = new log4net.Appender.AdoNetAppender();
                    appender.ConnectionString = lConnect;
                    appender.BufferSize = 1;
                    appender.ConnectionType = "System.Data.SqlClient.SqlConnection, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

                    string lInsertIntoQuery = "INSERT INTO ";
                    lInsertIntoQuery += "PMLog";
                    lInsertIntoQuery += " ([Date],[Thread],[LogLevel],[Logger],[Message],[line], [method], [filename], [username], [HTTPuser], [Exception] ) ";
                    // This INSERT targets PMLog, not GartetixLogs, and that table is not created
                    // here; it must already exist with these columns.
                    lInsertIntoQuery = lInsertIntoQuery + " VALUES (@log_date, @thread, @log_level, " + lLoggerName + ", @message, @line, @method, @file, @username, @HTTPuser, @exception) ";

                    appender.CommandText = lInsertIntoQuery;

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@log_date",
                        DbType = DbType.DateTime,
                        Layout = new RawTimeStampLayout()
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@Thread",
                        DbType = DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%Thread"))
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@log_level",
                        DbType = DbType.String,
                        Size = 50,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%level"))
                    });

                    // only add if its null or empty, if an alternative loggername is provided it does not need this parameter in the query
                    if (string.IsNullOrEmpty(aAlternativeLoggerName))
                    {
                        appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                        {
                            ParameterName = "@logger",
                            DbType = DbType.String,
                            Size = 255,
                            Layout = new Layout2RawLayoutAdapter(new PatternLayout("%logger"))
                        });
                    }

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@message",
                        DbType = DbType.String,
                        Size = 4000,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%message"))
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@exception",
                        DbType = DbType.String,
                        Size = 2000,
                        Layout = new Layout2RawLayoutAdapter(new ExceptionLayout())
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@line",
                        DbType = DbType.String,
                        Size = 50,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%line"))
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@method",
                        DbType = DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%method"))
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@file",
                        DbType = DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%file"))
                    });

                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@username",
                        DbType = DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%username"))
                    });
                    appender.AddParameter(new log4net.Appender.AdoNetAppenderParameter
                    {
                        ParameterName = "@HTTPuser",
                        DbType = DbType.String,
                        Size = 255,
                        Layout = new Layout2RawLayoutAdapter(new PatternLayout("%property{HTTPuser}"))
                    });

                    appender.ActivateOptions();

                    lHierarchy.Root.AddAppender(appender);
                }
                else
                {
                    throw new NotSupportedException();
                }

                // The level match is case-sensitive; any other value, WARN or null included, falls
                // back to Info.
                switch (lLoggingLevel)
                {
                    case "INFO":
                        lHierarchy.Root.Level = log4net.Core.Level.Info;
                        break;

                    case "DEBUG":
                        lHierarchy.Root.Level = log4net.Core.Level.Debug;
                        break;

                    case "ERROR":
                        lHierarchy.Root.Level = log4net.Core.Level.Error;
                        break;

                    case "ALL":
                        lHierarchy.Root.Level = log4net.Core.Level.All;
                        break;

                    // setting standard loglevel to Info
                    default:
                        lHierarchy.Root.Level = log4net.Core.Level.Info;
                        break;
                }
                lHierarchy.Configured = true;
            }
        }

        /// <summary>
        /// This checks for the table "GartetixLogs" on an DB, if its missing it will create it.
        /// </summary>
        /// <param name="DBConnectionString"></param>
        public static void Logging_Table_Create_if_not_Exists(string DBConnectionString)
        {
            try
            {
                bool lTableExists = false;
                // Only the table name is matched, in any schema; a GartetixLogs table in another
                // schema also counts as present.
                string lCommand = string.Format("select count(*) as TableCount from information_schema.tables where table_name = '{0}'", "GartetixLogs");
                using (SqlConnection lConnection = new SqlConnection(DBConnectionString))
                {
                    using (SqlCommand lSqlCommand = new SqlCommand(lCommand, lConnection))
                    {
                        lConnection.Open();

                        if (!lTableExists)
                        {
                            using (SqlDataReader lReader = lSqlCommand.ExecuteReader(CommandBehavior.SingleRow))
                            {
                                if (lReader.HasRows)
                                {
                                    lReader.Read();
                                    // COUNT(*) returns a SQL int, so the cast to int holds.
                                    lTableExists = (int)lReader["TableCount"] > 0;
                                }
                            }
                        }

                        // Table for logging does not exist
                        if (!lTableExists)
                        {
                            // The columns and sizes must stay in line with the INSERT and the
                            // parameter sizes in InitForGartetixXOnline.
                            lCommand = string.Format(@"CREATE TABLE {0} (" +
                                                                    @"[Id] [int] IDENTITY (1, 1) NOT NULL, " +
                                                                    @"[Date] [datetime] NOT NULL, " +
                                                                    @"[Thread] [varchar] (255) NOT NULL, " +
                                                                    @"[LogLevel] [varchar] (50) NOT NULL, " +
                                                                    @"[Logger] [varchar] (255) NOT NULL, " +
                                                                    @"[Message] [varchar] (4000) NOT NULL, " +
                                                                    @"[Exception] [varchar] (2000) NULL, " +
                                                                    @"[UserID] [varchar] (255))", "GartetixLogs");

                            lSqlCommand.CommandText = lCommand;

                            lSqlCommand.ExecuteNonQuery();

                            lTableExists = true;
                        }

                        lConnection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Writes system information to log (Hardware, Operating System, running processes, ...)
        /// </summary>
        /// <param name="aIniFilePath">
        /// Path of ini file. This is not part of system information but logged for troubleshooting
        /// </param>
        /// <param name="aLaptopModeAvailable">
        ///  Indicates, if pc supports "energy-saving mode for harddisk" (Gartetix-Fct). Is not type of system information but logged for troubleshooting.
        /// </param>
        /// <param name="aIsInLaptopMode">
        ///  Indicates if "energy-saving mode for harddisk" (Gartetix-Fct) is active. Is not type of system information but logged for troubleshooting.
        /// </param>
        /// <param name="aWithDriveInfo">if "true", DriveInfos are written as well</param>
        public void LogSystemInformation(string aIniFilePath = null, bool? aLaptopModeAvailable = null, bool? aIsInLaptopMode = null, bool aWithDriveInfo = false)
        {
            try
            {
                Log(ErrorLogLevel.Info, null, "========== System Information ==========");
                Log(ErrorLogLevel.Info, null, "System Directory: " + Environment.SystemDirectory);
                Log(ErrorLogLevel.Info, null, "Machine Name: " + Environment.MachineName);
                Log(ErrorLogLevel.Info, null, "OS Version: " + Environment.OSVersion);
                Log(ErrorLogLevel.Info, null, "Username: " + Environment.UserName);
                Log(ErrorLogLevel.Info, null, "Domainname: " + Environment.UserDomainName);
                Log(ErrorLogLevel.Info, null, "Primary monitor resolution: " + SystemInformation.PrimaryMonitorSize);

                // getProcessor name
                using (RegistryKey lProcessorKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0\"))
                {
                    object lProcessorName = lProcessorKey.GetValue("ProcessorNameString");
                    Log(ErrorLogLevel.Info, null, "ProcessorName: " + (lProcessorName != null ? lProcessorName.ToString() : null));
                }
            }
            catch (Exception ex)
            {
                // The exception is passed as the message and so is logged through its ToString,
                // not in the exception slot.
                Log(ErrorLogLevel.Error, "ErrorLogger.StaticLogger.LogSystemInformation()", ex);
            }


            Log(ErrorLogLevel.Info, null, "User adminrights: " + IsAdministrator());
            Log(ErrorLogLevel.Info, null, "========================================");

            // log available drives
            if (aWithDriveInfo)
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    Log(ErrorLogLevel.Info, null, string.Format("Drive {0}", d.Name));
                    Log(ErrorLogLevel.Info, null, string.Format("  Drive type: {0}", d.DriveType));
                    // Drives that are not ready, such as an empty optical drive, throw on the
                    // label and size properties, so only name and type are logged for them.
                    if (d.IsReady)
                    {
                        Log(ErrorLogLevel.Info, null, string.Format("  Volume label: {0}", d.VolumeLabel));
                        Log(ErrorLogLevel.Info, null, string.Format("  File system: {0}", d.DriveFormat));
                        Log(ErrorLogLevel.Info, null, string.Format("  Available space to current user:{0, 15} bytes", d.AvailableFreeSpace));
                        Log(ErrorLogLevel.Info, null, string.Format("  Total available space:          {0, 15} bytes", d.TotalFreeSpace));
                        Log(ErrorLogLevel.Info, null, string.Format("  Total size of drive:            {0, 15} bytes ", d.TotalSize));
                    }
                }

                Log(ErrorLogLevel.Info, null, "========================================");
            }

            if (aIniFilePath != null)
            {
                Log(ErrorLogLevel.Debug, "LogSystemInformation", "IniPath: " + aIniFilePath);
            }

            if (aLaptopModeAvailable.HasValue)
            {
                Log(ErrorLogLevel.Debug, "LogSystemInformation", string.Format("LaptopModeAvailable: {0}", aLaptopModeAvailable.Value));
            }

            if (aIsInLaptopMode.HasValue)
            {
                Log(ErrorLogLevel.Debug, "LogSystemInformation", string.Format("LaptopModeActive: {0} ", aIsInLaptopMode.Value));
            }
        }

        /// <summary>
        /// Sets the log level for log output depending on the log level of the .ini-file
        /// </summary>
        /// <param name="aLogLevel"></param>
        public static void SetLogLevel(ErrorLogLevel aLogLevel, Hierarchy aHierarchy = null)
        {
            log4net.Core.Level lGartetixLogLevel = null;
            switch (aLogLevel)
            {
                case ErrorLogLevel.All:
                    lGartetixLogLevel = log4net.Core.Level.All;
                    break;

                case ErrorLogLevel.Debug:
                    lGartetixLogLevel = log4net.Core.Level.Debug;
                    break;

                case ErrorLogLevel.Info:
                    lGartetixLogLevel = log4net.Core.Level.Info;
                    break;

                case ErrorLogLevel.Warn:
                    lGartetixLogLevel = log4net.Core.Level.Warn;
                    break;

                case ErrorLogLevel.Error:
                    lGartetixLogLevel = log4net.Core.Level.Error;
                    break;

                case ErrorLogLevel.Fatal:
                    lGartetixLogLevel = log4net.Core.Level.Fatal;
                    break;

                // setting standard loglevel to Off
                default:
                    // Any value not listed, ErrorLogLevel.Off included, turns logging off.
                    lGartetixLogLevel = log4net.Core.Level.Off;
                    break;
            }

            if (aHierarchy == null)
            {
                ((Hierarchy)LogManager.GetRepository()).Root.Level = lGartetixLogLevel;
                ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
            }
            else
            {
                aHierarchy.Root.Level = lGartetixLogLevel;
                aHierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Converts the parameter into a string format for logger
        /// <param name="aErrorCode">The error code, has to be convertible to string</param>
        /// <returns>The formatted error code</returns>
        /// </summary>
        public static string ErrorCode(Enum aErrorCode)
        {
            // Example: an enum value Timeout gives "#!#[Timeout]: ".
            return $"#!#[{aErrorCode}]: ";
        }

        /// <summary>
        /// Converts the parameter into a string format for logger
        /// <param name="aErrorCode">The error code, has to be convertible to string</param>
        /// <returns>The formatted error code</returns>
        /// </summary>
        public static string ErrorCode(string aText, Enum aErrorCode)
        {
            // Example: ("Code", Timeout) gives a newline followed by "Code[Timeout] ".
            return $"\n{aText}[{aErrorCode}] ";
        }

        /// <summary>
        /// starts logging for Gartetix Support
        /// </summary>
        public void ConnectGartetixSupport()
        {
            // The message is logged before the flag is set, and it is Debug, so it is never added
            // to the support list.
            Log(ErrorLogLevel.Debug, "GartetixSupport", "GartetixSupport connected");
            GartetixSupportConnected = true;
        }

        /// <summary>
        /// disables logging for Gartetix Support
        /// </summary>
        public void DiconnectGartetixSupport()
        {
            if (GartetixSupportConnected)
            {
                Log(ErrorLogLevel.Debug, "GartetixSupport", "GartetixSupport disconnected");
                GartetixSupportConnected = false;
            }
        }

        /// <summary>
        /// List of Warnings and Errors to display at Promansupportdialog
        /// </summary>
        /// <returns></returns>
        public string GetErrorListForSupport()
        {
            string lOutput = string.Empty;
            if (SupportErrorList != null && SupportErrorList.Any())
            {
                lOutput = string.Join(Environment.NewLine, SupportErrorList);
            }

            return lOutput;
        }

        public void LogBulk(List<Tuple<string, string, Exception>> aLogMessages, int aRelationType)
        {
            foreach (var lMessage in aLogMessages)
            {
                // Relation type 1 logs Info, 2 logs Error with the exception, and any other value
                // logs Debug; the exception is dropped for all but 2.
                switch (aRelationType)
                {
                    case 1:
                        this.Log(ErrorLogLevel.Info, lMessage.Item1, lMessage.Item2);
                        break;
                    case 2:
                        this.Log(ErrorLogLevel.Error, lMessage.Item1, lMessage.Item2, lMessage.Item3);
                        break;
                    default:
                        this.Log(ErrorLogLevel.Debug, lMessage.Item1, lMessage.Item2);
                        break;
                }
            }
        }

        #endregion
    }
}
