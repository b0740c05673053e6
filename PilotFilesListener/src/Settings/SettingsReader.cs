/*
 * Loads and saves Settings as an XML file in the connector folder. Read returns null when the file
 * does not exist. Save replaces the rules and chunk size with fixed defaults before writing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.Settings
{
    public static class SettingsReader
    {
        public static Settings Read()
        {
            var xmlSerializer = new XmlSerializer(typeof(Settings));

            if (File.Exists(SpecialDirectoryProvider.RevitConnectorSettingsFilename))
            {
                var reader = new StreamReader(SpecialDirectoryProvider.RevitConnectorSettingsFilename);
                var settings = (Settings)xmlSerializer.Deserialize(reader);
                reader.Close();
                return settings;
            }
            return null;
        }

        public static void Save(Settings settings)
        {
            // Any Rules or ChunkSize set by the caller are overwritten here, so only the
            // connection parameters are saved as given.
            AddRules(settings);

            var xmlSerializer = new XmlSerializer(typeof(Settings));

            // The folder is created first because File.Create fails when its directory is missing;
            // File.Create then replaces any existing file.
            Directory.CreateDirectory(SpecialDirectoryProvider.RevitConnectorFolderPath);
            using (var fs = File.Create(SpecialDirectoryProvider.RevitConnectorSettingsFilename))
            {
                xmlSerializer.Serialize(fs, settings);
                fs.Close();
            }
        }

        private static void AddRules(Settings settings)
        {                                          
            // Two rules for .rvt files: one for created objects and one for updated ones.
            settings.Rules = new[]
            {
                new DRule { Id = Guid.Parse("{EFEDF942-C61A-40C0-AACD-038067300569}"), ChangeType = ChangeType.Create, FileExtension = ".rvt" },
                new DRule { Id = Guid.Parse("{444B216E-507E-4E7A-8B22-CE337A390F4D}"), ChangeType = ChangeType.Update, FileExtension = ".rvt" }

            };
            // 1 MiB, that is 1,048,576 bytes per archive read in Download.
            settings.ChunkSize = 1024 * 1024;
        }
    }
}
