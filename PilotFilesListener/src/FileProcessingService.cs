/*
 * Decides whether a changed object may be converted, based on the common settings stored on the
 * global settings object. In Auto mode every change qualifies; otherwise only objects carrying the
 * auto-processing attribute do. The mode is read at construction and read again whenever the data
 * source reports a change to the settings object. A missing object or attribute falls back to
 * Manual, and Dispose drops the subscription.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Settings;
using System;
using System.Collections.Generic;

namespace PilotFilesListener
{
    internal class FileProcessingService : IObjectChangeListener, IFileProcessingService, IDisposable
    {
        private readonly IDataSource _dataSource;
        private SourceFilesProcessingType _sourceFilesProcessingType;

        public FileProcessingService(IDataSource dataSource)
        {
            _dataSource = dataSource;
            _dataSource.Subscribe(new[] { BimGlobalSettings.SettingsObjectId }, this);
            var commonSettings = LoadCommonSettings(BimGlobalSettings.SettingsObjectId);
            _sourceFilesProcessingType = commonSettings?.SourceFilesProcessingType ?? SourceFilesProcessingType.Manual;
        }

        public bool CanProcessChange(INChange change)
        {
            if (_sourceFilesProcessingType == SourceFilesProcessingType.Auto)
                return true;

            // Only the presence of the key matters, not its value.
            return change.New.Attributes.ContainsKey("pilot_bim_file_auto_processing");
        }

        public void Notify(IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                if (id == BimGlobalSettings.SettingsObjectId)
                {
                    var commonSettings = LoadCommonSettings(id);
                    _sourceFilesProcessingType = commonSettings?.SourceFilesProcessingType ?? SourceFilesProcessingType.Manual;
                }
            }
        }

        public void Dispose()
        {
            _dataSource.Unsubscribe(new[] { BimGlobalSettings.SettingsObjectId }, this);
        }

        private CommonSettings LoadCommonSettings(Guid id)
        {
            // The cast requires the data source to also implement IModifierBackend, as Backend
            // does.
            var settingsObject = ((IModifierBackend)_dataSource).GetObject(id);
            if (settingsObject == null || !settingsObject.Attributes.ContainsKey("bim_common_settings"))
                return null;

            return new SettingsSerializer().DeserializeCommon(settingsObject.Attributes["bim_common_settings"].StrValue);
        }
    }
}
