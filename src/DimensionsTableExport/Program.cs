using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Mono.Options;

using DimensionsTableExport.Common;
using DimensionsTableExport.Exports;
using DimensionsTableExport.MTDReading;

namespace DimensionsTableExportApp
{
    /// <summary>
    /// The main application class.
    /// </summary>
    class Program
    {
        internal const string MSGBOX_TITLE = "Dimensions Table Exporter";

        /// <summary>
        /// This decides whether messages go to message boxes or to the console.
        /// </summary>
        private static bool _UsingForm;

        /// <summary>
        /// This holds the final output path and is set only after an export succeeds.
        /// </summary>
        internal static string SaveToLocation;

        private static AppVersionChecker _VersionChecker;

        #region Interop to console

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        private static void toggleCommandWindowVisibility(bool show)
        {
            var handle = GetConsoleWindow();
            if (show)
            {
                ShowWindow(handle, SW_SHOW);
            }
            else
            {
                ShowWindow(handle, SW_HIDE);
            }
        }

        #endregion Interop to console

        /// <summary>
        /// The application entry point.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Any argument at all selects console mode; the form is shown only when there are
            // none.
            if (args != null && args.Length > 0)
            {
                // Command line args passed in; use the command line options instead of the WinForm.

                _UsingForm = false;

                toggleCommandWindowVisibility(show: true);

                // AllocConsole succeeds only when the process has no console yet; its result is
                // not checked.
                AllocConsole();

                string exportType = null;
                string mtdLocation = null;
                string saveToLocation = null;
                string optionsFileLocation = null;
                bool showHelp = false;
                bool showAppVersion = false;

                var p = new OptionSet() {
                    { "h|?|help", "Show command line help.",
                       v => showHelp = true },
                    { "v|version", "Show application version number.",
                       v => showAppVersion = true },
                    { "type=", "Type of export required: XLP = Excel tables; CVD = Cell values data file; WTB = WebTabs files.",
                       v => exportType = v },
                    { "mtd=", "Path/filename of the MTD file.",
                       v => mtdLocation = v },
                    { "options=",  "Path/filename of the Excel options file that describes how the tables should be exported.  Optional - defaults to standard Export Options installed with application.",
                       v => optionsFileLocation = v },
                    { "saveas=", "Path/filename for the exported file.  Optional - defaults to same folder as the MTD file; filename will be as per the MTD file, but with the appropriate extension depending on export type.",
                       v => saveToLocation = v }
                };
                // Mono.Options returns any arguments it does not recognise and they are ignored
                // here, so a mistyped option does not stop the run.
                p.Parse(args);

                if (showHelp)
                {
                    p.WriteOptionDescriptions(Console.Out);
                }

                if (showAppVersion)
                {
                    Console.Write(string.Format("DTE Version: {0}", new AppVersionChecker().CurrentVersion));
                }

                // Help and version requests end the program before a log is created or any export
                // is attempted. If both are given, both are printed.
                if (showHelp || showAppVersion)
                {
                    return;
                }

                Log.CreateNew();

                mtdLocation = FileHelper.GetAbsolutePath(mtdLocation, Directory.GetCurrentDirectory());
                optionsFileLocation = FileHelper.GetAbsolutePath(optionsFileLocation, Directory.GetCurrentDirectory());
                saveToLocation = FileHelper.GetAbsolutePath(saveToLocation, Directory.GetCurrentDirectory());

                DoExport(exportType, mtdLocation, optionsFileLocation, saveToLocation);
            }
            else
            {
                // No command line args.  Use the WinForm.

                _UsingForm = true;

                // In form mode the console window is hidden so only the form is visible.
                toggleCommandWindowVisibility(show: false);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                new UserForm().ShowDialog();
            }
        }

        /// <summary>
        /// Carry out the export as per the command line parameters.
        /// </summary>
        /// <param name="exportTypeID">The export type required (ideally from a fixed set specified by the application).</param>
        /// <param name="mtdFileLocation">The location of the MTD file.  It can be full path/filename or relative to the current directory.</param>
        /// <param name="optionsFileLocation">The location of the file with the export options.  If NULL then use the default.  It can be full path/filename or relative to the current directory.</param>
        /// <param name="saveToLocation">The location of the export file to be created.  If NULL then use the same folder as the MTD file.  It can be full path/filename or relative to the current directory.</param>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the MTD file cannot be located.</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">Thrown if MTD file path is ivalid or not accessible.</exception>
        internal static void DoExport(string exportTypeID, string mtdFileLocation, string optionsFileLocation, string saveToLocation)
        {
            // The ID match ignores case, so "xlp" and "XLP" select the same export type.
            Library.ExportType exportType
                = Library.MasterExportTypes()
                         .Where(et => et.ID.Equals(exportTypeID, StringComparison.OrdinalIgnoreCase))
                         .FirstOrDefault();

            if (exportType == null)
            {
                onFailure(new Exception(string.Format("Unknown export type '{0}'", exportTypeID)));
                return;
            }

            DoExport(exportType, mtdFileLocation, optionsFileLocation, saveToLocation);
        }

        /// <summary>
        /// Carry out the export as per the parameters.
        /// </summary>
        /// <param name="exportType">The export type required (ideally from a fixed set specified by the application).</param>
        /// <param name="mtdFileLocation">The location of the MTD file.  It can be full path/filename or relative to the current directory.</param>
        /// <param name="optionsFileLocation">The location of the file with the export options.  If NULL then use the default.  It can be full path/filename or relative to the current directory.</param>
        /// <param name="requestedSaveToLocation">The location of the export file to be created.  If NULL then use the same folder as the MTD file.  It can be full path/filename or relative to the current directory.</param>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the MTD file cannot be located.</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">Thrown if MTD file path is ivalid or not accessible.</exception>
        internal static void DoExport(Library.ExportType exportType, string mtdFileLocation, string optionsFileLocation, string requestedSaveToLocation)
        {
            // The checker is created before logging starts. A failure from here on is reported by
            // onFailure, including the usage event and version outcome, except when the log file
            // itself cannot be set up.
            _VersionChecker = new AppVersionChecker();

            try
            {
                // The log is written next to the MTD file. If the path or its directory is
                // invalid, the run stops here before any export work.
                Log.FullFileName = getLogFileLocation(mtdFileLocation);

                // Log messages are echoed to the console only in command-line mode.
                Log.WriteToConsole = !_UsingForm;

                Log.LogMessage("LOG FILE", Log.MessageType.INFORMATION, String.Format("Log file {0} has been created.", Log.FullFileName));

                Log.LogMessage("VERSION", Log.MessageType.INFORMATION, String.Format("Using Dimensions Table Exporter V{0}.", _VersionChecker.CurrentVersion));

                Log.LogMessage("COMMAND", Log.MessageType.INFORMATION, getCommandLine(exportType, mtdFileLocation, optionsFileLocation, requestedSaveToLocation));
                Log.LogMessage("STARTED", Log.MessageType.INFORMATION, String.Format("The file {0} is being processed.", mtdFileLocation));
            }
            catch (Exception e)
            {
                // The log file is unavailable here, so the error goes straight to the user and
                // onFailure is not used.
                writeErrorWithLogFile(String.Format("Unable to start process - cannot create log file.  {0}", e.Message));
                return;
            }

            // The version check runs on a background thread alongside the export. Its outcome is
            // collected in reportVersionCheckOutcome.
            _VersionChecker.BeginCheck();

            ExportOptions exportOptions = null;
            // These IDs must match the ones in the export switch below and in
            // Library.MasterExportTypes.
            switch (exportType.ID.ToUpper())
            {
                case "CVD": exportOptions = new CellValuesToDataFileOptions(); break;
                case "WTB": exportOptions = new WebTabsOptions(); break;
                case "XLP": exportOptions = new ExcelPrintingOptions(); break;
                // This is reached only if a library export type has no options class here. The
                // exception goes to the caller, so nothing is logged through onFailure.
                default: throw new Exception(string.Format("Unknown export type '{0}'", exportType.ID));
            }

            // Validate Save To Location (or set a helpful default).

            try
            {
                // Example: C:\data\survey.mtd gives C:\data\survey plus DefaultFileExtension. The
                // extension is appended directly, so it must include its leading dot.
                if (string.IsNullOrEmpty(requestedSaveToLocation))
                {
                    // No save location specified; save to the same location as the MTD file but with the
                    // appropriate file extension and file base name.
                    requestedSaveToLocation = String.Format("{0}{1}",
                                                            Path.Combine(Path.GetDirectoryName(mtdFileLocation),
                                                                         Path.GetFileNameWithoutExtension(mtdFileLocation)),
                                                            exportType.DefaultFileExtension);
                }
                else if (!Path.HasExtension(requestedSaveToLocation))
                {
                    // No extension specified; add the standard one.
                    requestedSaveToLocation = String.Format("{0}{1}",
                                                            requestedSaveToLocation,
                                                            exportType.DefaultFileExtension);
                }
                else if (!exportType.FilenameHasPermittedExtension(requestedSaveToLocation))
                {
                    // The extension on the actual does not fit the
                    // selected export type.

                    throw new Exception(
                        string.Format(
                        "The extension of the 'Save to file' ({0}) is not permitted for this export type", 
                        Path.GetExtension(requestedSaveToLocation)));
                }

                exportOptions.SaveFileToLocation = requestedSaveToLocation;

                if (string.IsNullOrEmpty(optionsFileLocation))
                {
                    exportOptions.SetOptionValues(OptionsSource.DEFAULT);
                    exportOptions.SetFormatting();
                }
                else
                {
                    exportOptions.SetOptionValues(OptionsSource.FILE, optionsFileLocation);
                    exportOptions.SetFormatting();
                }
            }
            catch (Exception e)
            {
                exportOptions = null;
                onFailure(e);
                return;
            }

            // Read the MTD file.

            MTD mtd = null;
            try
            {
                // The MTD is read with values from the export options, so the options must be
                // loaded first.
                mtd = new MTD(mtdFileLocation,
                              exportOptions.HideBaseElements,
                              exportOptions.BaseTitleAnnotation,
                              exportOptions.BaseTextRegEx);
            }
            catch (Exception e)
            {
                exportOptions = null;
                mtd = null;
                onFailure(e);
                return;
            }

            // Do the export as specified in the command line arguments

            try
            {
                switch (exportType.ID.ToUpper())
                {
                    case "CVD":
                        Log.UsageData.Add("Module", "CellValuesToDataFile");
                        new CellValuesToDataFile().ExportMTD(mtd, (CellValuesToDataFileOptions)exportOptions);
                        break;
                    case "WTB":
                        Log.UsageData.Add("Module", "WebTabsFiles");
                        new WebTabs().ExportMTD(mtd, (WebTabsOptions)exportOptions);
                        break;
                    case "XLP":
                        Log.UsageData.Add("Module", "ExcelPrinting");
                        new ExcelPrinting().ExportMTD(mtd, (ExcelPrintingOptions)exportOptions);
                        break;
                    default: throw new Exception(string.Format("Unknown export type '{0}'", exportType.ID));
                }
            }
            catch (Exception e)
            {
                exportOptions = null;
                mtd = null;
                onFailure(e);
                return;
            }

            // Wrap up with success or failure code

            string finishMsg = "";

            // Make sure the user sees the final file name and location (overwriting the value
            // set in the AppCommon library or on the Export Options form (e.g. the file extension
            // may have been added by the console).

            SaveToLocation = exportOptions.SaveFileToLocation;

            // Errors logged during the export without being thrown still reach this point; they
            // are only detected through the error count.
            if (Log.NumErrorsLogged() == 0)
            {
                finishMsg = String.Format("The file {0} has been processed successfully and the output is in {1}.",
                                          mtd.FileName,
                                          SaveToLocation);

                Log.LogMessage("FINISHED", Log.MessageType.INFORMATION, finishMsg);
            }
            else
            {
                finishMsg = "The process has finished, but errors were encountered.";

                Log.LogMessage("FINISHED WITH ERRORS", Log.MessageType.INFORMATION, finishMsg);
            }

            // The version outcome is logged before the log is saved, so it appears in the file.
            reportVersionCheckOutcome();
            saveLog();
            Log.WriteUsageEventToDatabase("DTE", _VersionChecker.CurrentVersion, eventCausedAbort: false);

            // Clearing the checker means a later onFailure in the same process does not report
            // version details from this finished run.
            exportOptions = null;
            mtd = null;
            _VersionChecker = null;
        }

        private static string getCommandLine(Library.ExportType exportType, 
                                             string mtdFileLocation, 
                                             string optionsFileLocation, 
                                             string saveToLocation)
        {
            // This rebuilds an equivalent command line for the log. Paths are quoted so that
            // spaces survive, and the optional parts appear only when given.
            string commandLine = string.Format("DTE -type={0} -mtd=\"{1}\"",
                                               exportType.ID,
                                               mtdFileLocation);

            if (!string.IsNullOrEmpty(saveToLocation))
            {
                commandLine += string.Format(" -saveas=\"{0}\"", saveToLocation);
            }

            if  (!string.IsNullOrEmpty(optionsFileLocation))
            {
                commandLine += string.Format(" -options=\"{0}\"", optionsFileLocation);
            }

            return commandLine;
        }

        /// <summary>
        /// Create the full location of DTE's log file based on the base name
        /// and location of the MTD file and the current date time.
        /// </summary>
        /// <param name="mtdFileLocation"></param>
        /// <returns>The full location for a new log file that is to be created.</returns>
        private static string getLogFileLocation(string mtdFileLocation)
        {
            // Throws exception if unable to create or find file.
            FileInfo mtdFile = null;
            try
            {
                mtdFile = new FileInfo(mtdFileLocation);
            }
            catch (Exception)
            {
                // Any failure to build the FileInfo, such as illegal characters or an over-long
                // path, is reported as a missing file. Only the directory's existence is checked
                // below; the MTD file itself is not.
                throw new FileNotFoundException(string.Format("Invalid or missing MTD file path '{0}'", mtdFileLocation), mtdFileLocation);
            }

            if (!mtdFile.Directory.Exists)
            {
                throw new DirectoryNotFoundException(String.Format("MTD directory does not exist '{0}'", mtdFile.Directory.FullName));
            }

            // For survey.mtd this gives DTE_Log_survey.mtd_ followed by a 14-digit timestamp and
            // .txt. The timestamp has one-second resolution, so two runs on the same file in the
            // same second share a name.
            string logFileName
                = String.Format("DTE_Log_{0}_{1}.txt",
                                mtdFile.Name,
                                String.Format("{0:yyyyMMddHHmmss}", DateTime.Now));

            return Path.Combine(
                        mtdFile.Directory.FullName,
                        logFileName);
        }

        private static void onFailure(Exception exceptionEncountered)
        {
            // A full stop is appended, so a message that already ends with one shows two.
            string errMsg = string.Format("Process aborted due to error: {0}.", exceptionEncountered.Message);

            Log.LogMessage("ABORT", Log.MessageType.MAJOR_ERROR, errMsg);

            // The checker is null only if no export has started since the last successful run;
            // then no usage event or version outcome is reported.
            if (_VersionChecker != null)
            {
                Log.WriteUsageEventToDatabase("DTE", _VersionChecker.CurrentVersion, eventCausedAbort: true);
                reportVersionCheckOutcome();
            }

            saveLog();
        }

        private static void reportVersionCheckOutcome()
        {
            if (_VersionChecker != null)
            {
                // If the check for a new version hasn't completed then
                // wait a little in case it's nearly done.
                int millisecsWaited = 0;
                // The poll steps 500 ms up to 100000 ms, so at most 200 sleeps, about 100 seconds.
                // BeginCheck must already have been called, or the whole wait is spent.
                if (!_VersionChecker.HasCompleted)
                {
                    do
                    {
                        Thread.Sleep(500);
                        millisecsWaited += 500;
                    }
                    while (!_VersionChecker.HasCompleted && millisecsWaited < 100000);
                }

                string versionMessage = null;
                // Reaching the limit counts as a timeout even if the check finished on the last
                // step, so its own outcome message is dropped.
                if (millisecsWaited >= 100000)
                {
                    versionMessage = "Unable to check for newer version of this application - task timed out";
                }
                else if (! string.IsNullOrEmpty(_VersionChecker.OutcomeMsg))
                {
                    versionMessage = _VersionChecker.OutcomeMsg;
                }

                if (! string.IsNullOrEmpty(versionMessage))
                {
                    Log.LogMessage("Version check", Log.MessageType.INFORMATION, versionMessage);
                    if (_UsingForm)
                    {
                        // Only form users get a message box. Console users see the message through
                        // the log echo.
                        MessageBox.Show(versionMessage, Program.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        private static void saveLog()
        {
            try
            {
                Log.WriteToFile();
            }
            catch (Exception e2)
            {
                // The log could not be written, so its failure is shown directly instead.
                writeErrorWithLogFile(e2.Message);
            }
        }

        private static void writeErrorWithLogFile(string errMsg)
        {
            if (_UsingForm)
            {
                MessageBox.Show(errMsg, MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                Console.WriteLine(errMsg);
            }
        }
    }

    /// <summary>
    /// Support class to check on the background for a newer version of
    /// this application.
    /// </summary>
    class AppVersionChecker
    {
        private static BackgroundWorker _BackgroundWorker;
        private string _OutcomeMsg;

        /// <summary>
        /// Indicates whether the check for a new version happened or not.
        /// </summary>
        internal bool HasCompleted 
        {
            // The worker is static, so every instance reports on the most recent BeginCheck.
            // Before any BeginCheck the worker is null and this stays false, so a caller waiting
            // on it waits out its full timeout.
            get { return _BackgroundWorker != null && ! _BackgroundWorker.IsBusy; }
        }

        /// <summary>
        /// When the check has completed, this is the result of the check.
        /// </summary>
        internal string OutcomeMsg
        {
            get { return _OutcomeMsg; }
        }

        private string _CurrentVersion;
        /// <summary>
        /// The current version number of this application.
        /// </summary>
        internal string CurrentVersion
        {
            get 
            {
                if (string.IsNullOrEmpty(_CurrentVersion))
                {
                    // The version is read once from the executing assembly's file version and then
                    // cached.
                    _CurrentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                }

                return _CurrentVersion; 
            }
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            checkForNewVersion();
        }

        /// <summary>
        /// Do a check for a new version on the background (asynchronous).
        /// </summary>
        internal void BeginCheck()
        {
            // Each call replaces the shared worker, so HasCompleted then reflects only this new
            // check.
            _BackgroundWorker = new BackgroundWorker();
            _BackgroundWorker.DoWork += BackgroundWorker_DoWork;
            _BackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Check for a newer version of this application with the designated server.
        /// If so then set the message to be issued at the end of the session.  If
        /// not then clear the message.
        /// </summary>
        private void checkForNewVersion()
        {
            bool checkForNewVersion = true;
            _OutcomeMsg = null;

            // Decide whether a check is due

            try
            {
                DateTime nextCheckDue = Properties.Settings.Default.NextCheckForUpdate;
                int checkIntervalDays = Properties.Settings.Default.UpdateCheckIntervalDays;

                // NextCheckForUpdate has no default value, so an unset setting reads as
                // DateTime.MinValue and a check is treated as due.
                if (nextCheckDue != DateTime.MinValue)
                {
                    if (nextCheckDue > DateTime.Now)
                    {
                        // Not yet time for next check
                        checkForNewVersion = false;
                    }
                }

                // If a check is due then set when the next one falls due.
                if (checkForNewVersion)
                {
                    // The next due date is stored before the service is called. A failed or
                    // unreachable check still postpones the next one, by 30 days with the default
                    // interval.
                    Properties.Settings.Default.NextCheckForUpdate = DateTime.Now.AddDays(checkIntervalDays);
                    Properties.Settings.Default.Save();
                }
            }
            catch
            {
                // If reading the settings throws, checkForNewVersion keeps its value, so the
                // service check still runs and its result replaces this message.
                _OutcomeMsg = "Problem getting or saving last new version check";
            }
            
            // Perform the check

            if (checkForNewVersion)
            {
                try
                {
                    var appServiceClient = new MELDEVEXAppService.AppServiceSoapClient();
                    string userMsg;
                    string latestVersion = appServiceClient.GetLatestAppVersionAndUserMsg("DTE", out userMsg);

                    // Any difference from the server's version, older or newer, shows the
                    // server-supplied message. The comparison is an exact string match.
                    if (this.CurrentVersion != latestVersion)
                    {
                        _OutcomeMsg = userMsg;
                    }
                    else
                    {
                        // A null outcome means nothing is reported at the end of the session.
                        _OutcomeMsg = null;
                    }
                }
                catch (Exception)
                {
                    // Dummy out the version check if failure
                    _OutcomeMsg = "Unable to check for newer version of this application";
                }
            }
        }
    }

}
