/*
 * Collects the entries of one export in a static list, counts the MAJOR_ERROR entries, echoes each
 * entry to the console while WriteToConsole is set, and writes them all to FullFileName on
 * request. CreateNew clears the entries, the error count and UsageData, so it has to be called
 * before each export; the form and the tests call it before Program.DoExport.
 * WriteUsageEventToDatabase adds one usage_event row through Npgsql, with UsageData flattened into
 * its usage_data text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

using Npgsql;

namespace DimensionsTableExport.Common
{
    /// <summary>
    /// The log of one export: timestamped entries, echoed on the console and written to a file,
    /// and the usage data recorded in the usage database.
    /// </summary>
    public static class Log
    {
        public enum MessageType
        {
            INFORMATION,
            MAJOR_ERROR
        }

        /// <summary>
        /// Entries stay in the order they were logged, and WriteToFile writes them in that order,
        /// one per line.
        /// </summary>
        private static List<string> _Entries = new List<string>();
        /// <summary>
        /// Only MAJOR_ERROR entries are counted. The form treats a nonzero count as a failed
        /// export.
        /// </summary>
        private static int _NumErrors;

        public static string FullFileName { get; set; }

        public static bool WriteToConsole { get; set; } = true;

        public static Dictionary<string, string> UsageData { get; private set; } = new Dictionary<string, string>();

        public static void CreateNew()
        {
            _Entries = new List<string>();
            _NumErrors = 0;
            UsageData = new Dictionary<string, string>();
        }

        public static void LogMessage(string title, MessageType type, string message)
        {
            // After the timestamp come the enum name, the title and the message, as in
            // "INFORMATION STARTED: ...". The tests look for "INFORMATION " + title + ":" in the
            // log, so they depend on this layout.
            string entry = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, type, title, message);

            _Entries.Add(entry);
            if (type == MessageType.MAJOR_ERROR)
            {
                _NumErrors++;
            }

            if (WriteToConsole)
            {
                Console.WriteLine(entry);
            }
        }

        public static int NumErrorsLogged()
        {
            return _NumErrors;
        }

        public static void WriteToFile()
        {
            // Replaces any existing file. FullFileName has to be set before this is called.
            File.WriteAllLines(FullFileName, _Entries);
        }

        /// <summary>
        /// Record this use of the application in the usage database.  A failure is only
        /// written to the console.
        /// </summary>
        public static void WriteUsageEventToDatabase(string appID, string version, bool eventCausedAbort)
        {
            try
            {
                // The connection string comes from the "UsageDatabase" entry of the application
                // configuration. If that entry is missing, the exception is caught below like any
                // database failure.
                using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["UsageDatabase"].ConnectionString))
                using (var command = new NpgsqlCommand(
                    "INSERT INTO usage_event (app_id, app_version, caused_abort, user_name, machine_name, event_time, usage_data) " +
                    "VALUES (@appID, @version, @abort, @user, @machine, @time, @data)", connection))
                {
                    command.Parameters.AddWithValue("appID", appID);
                    command.Parameters.AddWithValue("version", version);
                    command.Parameters.AddWithValue("abort", eventCausedAbort);
                    command.Parameters.AddWithValue("user", Environment.UserName);
                    command.Parameters.AddWithValue("machine", Environment.MachineName);
                    command.Parameters.AddWithValue("time", DateTime.Now);
                    // Joins the pairs as key=value with ";" between them, so { A=1, B=x } becomes
                    // "A=1;B=x", in the dictionary's enumeration order.
                    command.Parameters.AddWithValue("data", string.Join(";", UsageData.Select(kv => kv.Key + "=" + kv.Value)));

                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Any failure here is only printed, so recording usage never ends or fails an
                // export.
                Console.WriteLine("Unable to record the usage event: {0}", e.Message);
            }
        }
    }
}
