using System;
using System.IO;
using System.Xml.Serialization;
using DoppelHunter.Models;

namespace DoppelHunter.Services
{
    /// <summary>
    /// Keeps the settings in one XML file, DoppelHunter\settings.xml under the user's application
    /// data folder.
    /// </summary>
    public static class SettingsService
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppConfig));

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DoppelHunter", "settings.xml");

        /// <summary>
        /// Returns null when there is no file yet or it cannot be read, so the window keeps its
        /// defaults.
        /// </summary>
        public static AppConfig? Load()
        {
            try
            {
                using var stream = File.OpenRead(SettingsPath);
                return (AppConfig)Serializer.Deserialize(stream);
            }
            catch { return null; }
        }

        public static void Save(AppConfig config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            using var stream = File.Create(SettingsPath);
            Serializer.Serialize(stream, config);
        }
    }
}
