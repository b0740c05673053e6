/*
 * Builds the fixed paths the listener uses under the machine-wide application data folder: the
 * vendor folder, the connector subfolder inside it, and the settings and journal files there. Each
 * property recomputes its path on every access and creates nothing on disk.
 */
using System;
using System.IO;

namespace PilotFilesListener
{
    internal class SpecialDirectoryProvider
    {
        private const string VENDOR_FOLDER = "ASCON";
        private const string SERVER_SETTINGS_NAME = "settings.xml";
        private const string REVIT_CONNECTOR_FOLDER_NAME = "Rnp Converter";
        private const string DATABASE_OPERATIONS_NAME = "journal.dbp";

        public static string CommonApplicationDataAscon => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VENDOR_FOLDER);

        public static string RevitConnectorFolderPath => Path.Combine(CommonApplicationDataAscon, REVIT_CONNECTOR_FOLDER_NAME);

        public static string RevitConnectorSettingsFilename => Path.Combine(RevitConnectorFolderPath, SERVER_SETTINGS_NAME);

        public static string LogOperationsDatabaseFilename => Path.Combine(RevitConnectorFolderPath, DATABASE_OPERATIONS_NAME);
    }
}
