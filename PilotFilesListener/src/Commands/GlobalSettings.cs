/*
 * Reads and writes per-extension command processor names as attributes of one settings object held
 * by the backend. The constructor creates that object when it is missing, so later get and
 * register calls can fetch it by its fixed id. Registration goes through a modifier, which records
 * the attribute change and writes it on Apply.
 */
using System;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataModifier;

namespace PilotFilesListener.Commands
{
    class GlobalSettings : IGlobalSettings
    {
        readonly IBackend _dataSource;

        public GlobalSettings(IBackend dataSource)
        {
            _dataSource = dataSource;
            InitGlobalSettings();
        }

        public string GetCommandProcessor(string fileExtension)
        {
            var settingsObject = _dataSource.GetObject(BimGlobalSettings.SettingsObjectId);
            // The key is the prefix followed by the extension, for example the prefix plus "rvt";
            // a missing key yields null.
            return settingsObject.Attributes.TryGetValue(BimGlobalSettings.FileSettingsAttributePrefix + fileExtension, out var value)
                ? (string)value
                : null;
        }

        public void RegisterCommandProcessor(string fileExtension, string commandProcessorName)
        {
            var obj = _dataSource.GetObject(BimGlobalSettings.SettingsObjectId);
            var modifier = new Modifier(_dataSource);
            modifier.EditObject(obj)
                .SetAttribute(BimGlobalSettings.FileSettingsAttributePrefix + fileExtension, commandProcessorName);
            modifier.Apply();
        }

        private void InitGlobalSettings()
        {
            var settingsObject = _dataSource.GetObject(BimGlobalSettings.SettingsObjectId);
            if (settingsObject != null)
                return;

            var modifier = new Modifier(_dataSource);
            var type = _dataSource.GetType("bim_settings");
            modifier.CreateObject(BimGlobalSettings.SettingsObjectId, Guid.Empty, type);
            modifier.Apply();
        }
    }
}
