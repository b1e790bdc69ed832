/*
 * Process-wide settings kept in static fields: the root folder for reports and logs, which has a
 * per-platform default, plus the local logging, telemetry and SQL login migration switches. Any
 * assignment is seen by every later reader in the process.
 */
using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Utils
{
    public static class SchemaMigrationConfiguration
    {
        private static string _reportFolderPath;
        private static bool _enableLocalLogging;
        private static bool _allowTelemetry;

        /// <summary>
        /// A non-empty assigned path wins. Assigning null or an empty string makes the getter fall
        /// back to the platform default.
        /// </summary>
        public static string ReportsAndLogsRootFolderPath
        {
            get
            {
                // .Net Core change: ApplicationData was changed to LocalApplicationData for windows.
                bool isLinux = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
                bool isMacOS = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
                string defaultPath;

                // Linux uses .config and macOS uses Library/Application Support under the user
                // profile. Every other platform, including Windows, uses the local application
                // data folder. Each is followed by the same two fixed subfolders.
                if (isLinux)
                {
                    defaultPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config", "ExampleVendor", "SqlSchemaMigration");
                }
                else if (isMacOS)
                {
                    defaultPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Library", "Application Support", "ExampleVendor", "SqlSchemaMigration");
                }
                else
                {
                    defaultPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ExampleVendor", "SqlSchemaMigration");
                }

                // The default is computed on every read, even when an assigned path is set and
                // returned instead.
                if (!string.IsNullOrEmpty(_reportFolderPath))
                {
                    return _reportFolderPath;
                }

                return defaultPath;
            }
            set
            {
                _reportFolderPath = value;
            }
        }

        public static bool EnableLocalLogging
        {
            get
            {
                return SchemaMigrationConfiguration._enableLocalLogging;
            }
            set
            {
                SchemaMigrationConfiguration._enableLocalLogging = value;
            }
        }

        public static bool AllowTelemetry
        {
            get
            {
                return _allowTelemetry;
            }
            set
            {
                _allowTelemetry = value;
            }
        }

        /// <summary>
        /// An auto-property with no initializer, so it is false until set.
        /// </summary>
        public static bool EnableSqlLoginMigration { get; set; }
    }
}
