/*
 * Converts CommonSettings to and from an XML string. The serializer writes to memory and the bytes
 * are decoded as UTF-8, and DeserializeCommon encodes the string back to UTF-8 bytes before
 * parsing, so the two methods round-trip each other.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Settings
{
    internal class SettingsSerializer
    {
        public string Serialize(CommonSettings settings)
        {
            var xmlSerializer = new XmlSerializer(typeof(CommonSettings));
            using (var stream = new MemoryStream())
            {
                xmlSerializer.Serialize(stream, settings);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public CommonSettings DeserializeCommon(string source)
        {
            var xmlSerializer = new XmlSerializer(typeof(CommonSettings));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(source)))
            {
                return (CommonSettings)xmlSerializer.Deserialize(stream);
            }
        }
    }
}
