using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DimensionsTableExport.Common
{
    /// <summary>
    /// Fixed data shared by the application.
    /// </summary>
    public static class Library
    {
        /// <summary>
        /// A type of export and the file extensions permitted for it.
        /// </summary>
        public class ExportType
        {
            private readonly string[] _PermittedExtensions;

            /// <summary>
            /// At least one extension must be given, with its dot. The first one becomes the
            /// default.
            /// </summary>
            public ExportType(string id, string description, params string[] permittedExtensions)
            {
                ID = id;
                Description = description;
                _PermittedExtensions = permittedExtensions;
            }

            public string ID { get; private set; }

            public string Description { get; private set; }

            /// <summary>
            /// The extension (with its dot) given to a file that is saved without one.
            /// </summary>
            public string DefaultFileExtension
            {
                // Throws if the type was made with no extensions.
                get { return _PermittedExtensions[0]; }
            }

            /// <summary>
            /// Whether the extension of the file name fits this export type (ignoring case).
            /// </summary>
            public bool FilenameHasPermittedExtension(string fileName)
            {
                // Path.GetExtension gives "" for a name without an extension, which never matches.
                // Case is ignored, so "Out.TXT" passes for CVD.
                return _PermittedExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The export types that the application offers.
        /// </summary>
        public static List<ExportType> MasterExportTypes()
        {
            // A new list on each call, so callers may change it. The form selects the first entry,
            // XLP, at start.
            return new List<ExportType>
            {
                new ExportType("XLP", "Excel tables", ".xlsx"),
                new ExportType("CVD", "Cell values data file", ".csv", ".txt"),
                new ExportType("WTB", "WebTabs files", ".htm", ".html")
            };
        }
    }
}
