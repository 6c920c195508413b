/*
 * Tests file logging through ErrorLogger. Each test gets a new temporary pool folder, initialises
 * a logger into its logs subfolder and reads the resulting file back as text. Dispose removes
 * every appender from log4net's root logger and deletes the pool, so no appender outlives its
 * test. log4net configuration is global, so the assembly attribute turns off parallel runs for all
 * test classes in this assembly, the database tests included. Besides file contents, the tests
 * cover level mapping, the support list, bulk logging, system information and the static helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gartetix.GartetixX.Log;
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Xunit;

// log4net keeps one global repository, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartetix.GartetixX.Log.Tests
{
    public class FileLoggingTests : IDisposable
    {
        /// <summary>
        /// The Guid makes every test instance use its own pool, so leftover files of another test
        /// cannot be picked up.
        /// </summary>
        private readonly string _pool = Path.Combine(Path.GetTempPath(), "pool-" + Guid.NewGuid().ToString("N"));

        public FileLoggingTests()
        {
            Directory.CreateDirectory(_pool);
        }

        public void Dispose()
        {
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAllAppenders();
            // The appenders are already removed at this point, so no logger is still writing into
            // the folder when it is deleted with its contents.
            Directory.Delete(_pool, true);
        }

        /// <summary>Starts file logging into the pool folder and returns the one log file.</summary>
        private string InitIntoPool(ErrorLogger aLogger, ErrorLogLevel aLevel, int aUserId)
        {
            aLogger.Init(aLevel, _pool, aUserId);
            // Single throws unless exactly one file exists in the logs subfolder, so this also
            // checks that Init created that folder and put one log file in it.
            return Directory.GetFiles(Path.Combine(_pool, "logs")).Single();
        }

        private static string ReadLog(string aFile)
        {
            // ReadWrite and Delete sharing let the read succeed while the logger may still have
            // the file open.
            using (var lStream = new FileStream(aFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var lReader = new StreamReader(lStream))
            {
                return lReader.ReadToEnd();
            }
        }

        [Fact]
        public void Init_WritesFilteredMessagesIntoThePoolFolder()
        {
            string lFile = InitIntoPool(ErrorLogger.StaticLogger, ErrorLogLevel.Info, 7);
            string lPid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // The name must be GartetixX_<user id>.log, or the same with the process id appended;
            // for process 4120 that is GartetixX_7_4120.log.
            Assert.Contains(Path.GetFileName(lFile), new[] { "GartetixX_7.log", "GartetixX_7_" + lPid + ".log" });

            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "Main", "hidden debug");
            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Main", "shown info");
            // A null class is expected to drop the "- Class: <...> -" part, which leaves
            // "ErrorLogger - raw info".
            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, null, "raw info");
            // When an object is passed instead of a string, its type name, FileLoggingTests, is
            // expected as the class.
            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, this, "failed", new InvalidOperationException("boom"));

            string lText = ReadLog(lFile);
            Assert.Contains("Starting application: ", lText);
            Assert.DoesNotContain("hidden debug", lText);
            Assert.Contains("INFO  Gartetix.GartetixX.Log.ErrorLogger - - Class: <Main> - shown info", lText);
            Assert.Contains("ErrorLogger - raw info", lText);
            Assert.Contains("ERROR Gartetix.GartetixX.Log.ErrorLogger - - Class: <FileLoggingTests> - failed", lText);
            Assert.Contains("System.InvalidOperationException: boom", lText);
        }

        [Fact]
        public void Init_WritesNoStartupLinesForTheMainMenuUser()
        {
            // User 0, the main menu user by the test name, still gets a file, but no startup lines
            // may be in it.
            string lFile = InitIntoPool(new ErrorLogger(), ErrorLogLevel.Debug, 0);

            Assert.StartsWith("GartetixX_0", Path.GetFileName(lFile));
            Assert.DoesNotContain("Starting application", ReadLog(lFile));
        }

        [Fact]
        public void Init_LeavesTheLogFileFreeBetweenWrites()
        {
            var lLogger = new ErrorLogger();
            string lFile = InitIntoPool(lLogger, ErrorLogLevel.Info, 3);

            // This open refuses to share writing, so it only succeeds if the logger holds no write
            // handle on the file between messages.
            using (var lWriter = new StreamWriter(new FileStream(lFile, FileMode.Append, FileAccess.Write, FileShare.Read)))
            {
                lWriter.WriteLine("written by another process");
            }
            lLogger.Log(ErrorLogLevel.Info, "Main", "after the other writer");

            string lText = ReadLog(lFile);
            Assert.Contains("written by another process", lText);
            Assert.Contains("after the other writer", lText);
        }

        [Fact]
        public void Init_WithoutValidUserOrPool_LogsIntoTheTempFolder()
        {
            // The fallback file is <temp>/gartetixX/<app domain name without .exe>.log; an app
            // domain named testhost.exe gives testhost.log.
            string lFile = Path.Combine(Path.GetTempPath(), "gartetixX", AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "") + ".log");
            // Both a valid pool and an empty one are tried. User -1 must send both into the temp
            // file, and the pool must not get a logs folder.
            foreach (var lPoolFolder in new[] { _pool, "" })
            {
                var lLogger = new ErrorLogger();
                lLogger.Init(ErrorLogLevel.Info, lPoolFolder, -1);
                // The temp file persists across runs and tests, so a Guid makes each message
                // unique and the check finds only this write.
                string lMessage = "into temp " + Guid.NewGuid();
                lLogger.Log(ErrorLogLevel.Warn, "Temp", lMessage);

                Assert.Contains(lMessage, ReadLog(lFile));
            }
            Assert.False(Directory.Exists(Path.Combine(_pool, "logs")));
        }

        [Fact]
        public void SupportList_CollectsWarningsAndErrorsOnlyWhileConnected()
        {
            var lLogger = new ErrorLogger();
            InitIntoPool(lLogger, ErrorLogLevel.Debug, 1);

            // This error is logged before ConnectGartetixSupport, so it must not be in the list;
            // only the Warn and the Error logged while connected are expected, one per line.
            lLogger.Log(ErrorLogLevel.Error, "Support", "before connect");
            lLogger.ConnectGartetixSupport();
            lLogger.Log(ErrorLogLevel.Warn, "Support", "a warning");
            lLogger.Log(ErrorLogLevel.Error, "Support", "an error", new ArgumentException("bad"));
            lLogger.Log(ErrorLogLevel.Info, "Support", "an info");
            lLogger.DiconnectGartetixSupport();
            // Errors logged after DiconnectGartetixSupport are not collected, but the entries from
            // the connected span are still returned.
            lLogger.Log(ErrorLogLevel.Error, "Support", "after disconnect");

            string[] lList = lLogger.GetErrorListForSupport().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(2, lList.Length);
            Assert.EndsWith("- Class: <Support> - a warning", lList[0]);
            // An exception is appended to its entry after a comma, as "System.ArgumentException:
            // bad".
            Assert.EndsWith("- Class: <Support> - an error, System.ArgumentException: bad", lList[1]);
        }

        [Fact]
        public void LogBulk_LogsByRelationType()
        {
            var lLogger = new ErrorLogger();
            string lFile = InitIntoPool(lLogger, ErrorLogLevel.Debug, 1);
            var lMessages = new List<Tuple<string, string, Exception>> { Tuple.Create("Bulk", "bulk message", new Exception("bulk failure")) };

            // Relation type 1 must log at Info with the next line starting "20", so no exception
            // text follows it; type 2 logs at Error followed by the exception, and type 3 logs at
            // Debug.
            lLogger.LogBulk(lMessages, 1);
            lLogger.LogBulk(lMessages, 2);
            lLogger.LogBulk(lMessages, 3);

            string lText = ReadLog(lFile);
            Assert.Contains("INFO  Gartetix.GartetixX.Log.ErrorLogger - - Class: <Bulk> - bulk message" + Environment.NewLine + "20", lText);
            Assert.Contains("ERROR Gartetix.GartetixX.Log.ErrorLogger - - Class: <Bulk> - bulk message" + Environment.NewLine + "System.Exception: bulk failure", lText);
            Assert.Contains("DEBUG Gartetix.GartetixX.Log.ErrorLogger - - Class: <Bulk> - bulk message", lText);
        }

        [Fact]
        public void LogSystemInformation_WritesSystemLinesProcessorAndDrives()
        {
            // Writes a known processor name under HKLM, so the expected ProcessorName line is
            // fixed in advance.
            using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                lKey.SetValue("ProcessorNameString", "Test Processor @ 1.00GHz");
            }
            var lLogger = new ErrorLogger();
            string lFile = InitIntoPool(lLogger, ErrorLogLevel.Debug, 1);

            // The ini path and the two laptop flags are expected back as the IniPath,
            // LaptopModeAvailable True and LaptopModeActive False lines.
            lLogger.LogSystemInformation(@"C:\Gartetix\gartetix.ini", true, false, true);

            string lText = ReadLog(lFile);
            Assert.Contains("========== System Information ==========", lText);
            Assert.Contains("Machine Name: " + Environment.MachineName, lText);
            Assert.Contains("Primary monitor resolution: {Width=", lText);
            Assert.Contains("ProcessorName: Test Processor @ 1.00GHz", lText);
            Assert.Contains("User adminrights: " + ErrorLogger.IsAdministrator(), lText);
            // A drive named / is expected, the root as .NET lists it on Unix-like systems, with
            // its total size on an indented line below.
            Assert.Contains("ErrorLogger - Drive /", lText);
            Assert.Contains("  Total size of drive:", lText);
            Assert.Contains("DEBUG Gartetix.GartetixX.Log.ErrorLogger - - Class: <LogSystemInformation> - IniPath: C:\\Gartetix\\gartetix.ini", lText);
            Assert.Contains("- LaptopModeAvailable: True", lText);
            Assert.Contains("- LaptopModeActive: False", lText);
        }

        [Theory]
        [InlineData(ErrorLogLevel.All, "ALL")]
        [InlineData(ErrorLogLevel.Debug, "DEBUG")]
        [InlineData(ErrorLogLevel.Info, "INFO")]
        [InlineData(ErrorLogLevel.Warn, "WARN")]
        [InlineData(ErrorLogLevel.Error, "ERROR")]
        [InlineData(ErrorLogLevel.Fatal, "FATAL")]
        [InlineData(ErrorLogLevel.Off, "OFF")]
        [InlineData((ErrorLogLevel)99, "OFF")]
        public void SetLogLevel_MapsEachLevelOntoLog4net(ErrorLogLevel aLevel, string aExpected)
        {
            // The cast value 99 lies outside the enum and is expected to give OFF, the same as
            // Off.
            ErrorLogger.SetLogLevel(aLevel);
            Assert.Equal(aExpected, ((Hierarchy)LogManager.GetRepository()).Root.Level.Name);
        }

        [Fact]
        public void SetLogLevel_ChangesTheGivenHierarchyWhileRunning()
        {
            var lLogger = new ErrorLogger();
            string lFile = InitIntoPool(lLogger, ErrorLogLevel.Debug, 1);
            // A separate log4net repository, so the test can check that the hierarchy argument
            // changes only that repository.
            var lOther = (Hierarchy)LogManager.CreateRepository(Guid.NewGuid().ToString());

            // Fatal goes only to the other repository; the default one stays at Debug, so the next
            // Info line is still written.
            ErrorLogger.SetLogLevel(ErrorLogLevel.Fatal, lOther);
            lLogger.Log(ErrorLogLevel.Info, "Level", "still debug");
            // Without a hierarchy argument the default repository changes, so the Warn that
            // follows is filtered out.
            ErrorLogger.SetLogLevel(ErrorLogLevel.Error);
            lLogger.Log(ErrorLogLevel.Warn, "Level", "now filtered");

            Assert.Equal("FATAL", lOther.Root.Level.Name);
            string lText = ReadLog(lFile);
            Assert.Contains("still debug", lText);
            Assert.DoesNotContain("now filtered", lText);
        }

        [Fact]
        public void ErrorCode_FormatsTheCode()
        {
            // With only a level the code is "#!#[<level>]: "; with a code string it is a newline,
            // the code and the level in brackets.
            Assert.Equal("#!#[Warn]: ", ErrorLogger.ErrorCode(ErrorLogLevel.Warn));
            Assert.Equal("\nCode[Fatal] ", ErrorLogger.ErrorCode("Code", ErrorLogLevel.Fatal));
        }

        [Fact]
        public void IsFolderWriteable_ProbesTheFolderOrItsLogsSubfolder()
        {
            // The probe must leave no file behind in the logs subfolder, and a folder that does
            // not exist must count as not writeable.
            Assert.True(ErrorLogger.IsFolderWriteable(_pool));
            Directory.CreateDirectory(Path.Combine(_pool, "logs"));
            Assert.True(ErrorLogger.IsFolderWriteable(_pool));
            Assert.Empty(Directory.GetFiles(Path.Combine(_pool, "logs")));
            Assert.False(ErrorLogger.IsFolderWriteable(Path.Combine(_pool, "missing")));
        }

        [Fact]
        public void IsAdministrator_IsTrueForTheSuperUser()
        {
            // Expected true exactly when the user is named root.
            Assert.Equal(Environment.UserName == "root", ErrorLogger.IsAdministrator());
        }
    }
}
