/*
 * Stores connection parameters as XML in settings.xml inside ASCON\Rnp Converter under the
 * machine-wide application data folder. Read returns null when that file is absent, and Save
 * creates or overwrites it. Both build the path through GetRengaFarmDirectory, which creates the
 * folder when it is missing, so even a Read can create the directory.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Ascon.Pilot.Common.Connection;

namespace PilotRengaListener 
{
    class ConnectionSettingsReader
    {
        /// <summary>
        /// Besides being public, this value is also the name of the settings folder.
        /// </summary>
        public const string SERVER_FRIENDLY_NAME = "Rnp Converter";
        const string SettingsName = "settings.xml";

        static string GetSettingsPath()
        {
            return Path.Combine(GetRengaFarmDirectory(), SettingsName);
        }

        public static ConnectionParams Read()
        {
            var serializer = new XmlSerializer(typeof(ConnectionParams));
            var settingsPath = GetSettingsPath();

            if (File.Exists(settingsPath))
            {
                var stream = new StreamReader(settingsPath);
                ConnectionParams settings = (ConnectionParams)serializer.Deserialize(stream);
                stream.Close();
                return settings;
            }
            // A null result tells the caller that nothing has been saved yet, so it can ask for
            // the parameters instead.
            return null;
        }

        public static void Save(ConnectionParams settings)
        {
            var serializer = new XmlSerializer(typeof(ConnectionParams));
            // File.Create truncates an existing file, so every save fully replaces the earlier
            // settings.
            using (var stream = File.Create(GetSettingsPath()))
            {
                serializer.Serialize(stream, settings);
                stream.Close();
            }
        }

        private static string GetRengaFarmDirectory()
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ASCON", SERVER_FRIENDLY_NAME);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return directory;
        }
    }
}
