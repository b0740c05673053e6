/*
 * Adapts a server API connection into the data-source and modifier-backend interfaces that the
 * data modifier and this listener's services use. Construction loads metadata at version 0 and
 * caches its types, and metadata callbacks reload them only when the server reports a newer
 * version. Object reads go to the server on each call. Changes are packed into one new changeset
 * whose new file bodies are uploaded before the changeset is sent. Object-change callbacks are
 * fanned out to subscribers through a private Notifier, and the current person is loaded on first
 * request and then cached.
 */
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PilotFilesListener
{
    internal class Backend : IDataSource, IBackend, IMessagesBackend, IModifierBackend, ICallbacksListener
    {
        /// <summary>
        /// Filled by Subscribe and Unsubscribe and fed by OnObjectsChange, so any component that
        /// subscribes here hears about server pushes the ServerCallback delivers.
        /// </summary>
        private readonly Notifier _objectNotifier = new Notifier();
        private readonly FileUploader _fileUploader;
        private readonly IServerApi _serverApi;
        private readonly string _login;
        /// <summary>
        /// Null until CurrentPerson first succeeds.
        /// </summary>
        private DPerson _person;
        /// <summary>
        /// Init replaces this dictionary rather than editing it, so a read-only wrapper returned
        /// earlier by GetTypes keeps showing the types that were current when it was made.
        /// </summary>
        private IDictionary<int, INType> _types;
        private DMetadata _metadata;

        public Backend(FileUploader fileUploader, IServerApi serverApi, string login)
        {
            _fileUploader = fileUploader;
            _serverApi = serverApi;
            _login = login;
            // Metadata is loaded during construction, so GetTypes and OnMetadataChanged can rely
            // on _metadata and _types being set.
            Init(0);
        }

        public Guid GetDatabaseId()
        {
            throw new NotImplementedException();
        }

        IReadOnlyDictionary<int, INType> IModifierBackend.GetTypes()
        {
            return new ReadOnlyDictionary<int, INType>(_types);
        }

        public INPerson CurrentPerson()
        {
            // The first call loads all people and takes the one whose login equals the configured
            // login. First throws InvalidOperationException if none matches; nothing is cached
            // then, so the next call tries again.
            return _person ?? (_person = _serverApi.LoadPeople().First(x => x.Login == _login));
        }

        public IReadOnlyDictionary<int, INPerson> GetPeople()
        {
            throw new NotImplementedException();
        }

        public IReadOnlyDictionary<int, INOrganisationUnit> GetOrganisationUnits()
        {
            throw new NotImplementedException();
        }

        public INMetadata GetMetadata()
        {
            throw new NotImplementedException();
        }

        public INObject GetObject(Guid id)
        {
            // Asks the server for one id and returns null when no object comes back.
            return _serverApi.GetObjects(new[] { id }).FirstOrDefault();
        }

        public void Apply(Guid id, IEnumerable<INChange> change, IEnumerable<Guid> newFileBodies)
        {
            var fileBodies = newFileBodies.ToList();
            var changesetData = new DChangesetData { Identity = Guid.NewGuid() };
            // Each change must implement IProvideDto<DChange>; the cast throws
            // InvalidCastException otherwise.
            changesetData.Changes.AddRange(change.Select(ch => ((IProvideDto<DChange>)ch).Dto));
            changesetData.NewFileBodies.AddRange(fileBodies);
            // Uploading happens before the changeset is sent, so if Upload throws, Change is never
            // called.
            if (fileBodies.Any())
            {
                _fileUploader.Upload(changesetData);
            }

            _serverApi.Change(changesetData);
        }

        /// <summary>
        /// Delegates to the void overload and returns true whenever that call does not throw.
        /// </summary>
        public bool Apply(Guid id, IEnumerable<INChange> changes, IEnumerable<Guid> newFileBodies,
            ChangesetDataSource source = default(ChangesetDataSource))
        {
            Apply(id, changes, newFileBodies);
            return true;
        }

        public void Apply(DPersonUpdateInfo updateInfo)
        {
            throw new NotImplementedException();
        }

        public void Apply(DOrganisationUnitUpdateInfo updateInfo)
        {
            throw new NotImplementedException();
        }

        public INSettings GetPersonalSettings()
        {
            throw new NotImplementedException();
        }

        public INSettings GetCommonSettings()
        {
            throw new NotImplementedException();
        }

        public INSettings GetSettings(bool loadAll)
        {
            throw new NotImplementedException();
        }

        public void ChangeSettings(INSettingsChange change)
        {
            throw new NotImplementedException();
        }

        public void SendMessage(INMessage message)
        {
            throw new NotImplementedException();
        }

        public void LoadChatMembers(Guid chatId, IResultListener<INChatMember> chatMembersListener)
        {
            throw new NotImplementedException();
        }

        public void TypingMessage(Guid chatId)
        {
            throw new NotImplementedException();
        }

        public System.Threading.Tasks.Task<IEnumerable<INHistoryItem>> GetHistoryItemsAsync(IEnumerable<Guid> ids)
        {
            throw new NotImplementedException();
        }

        public void OnMetadataChanged(long version)
        {
            // Reloads only for a newer version: with version 10 cached, a notice for 10 does
            // nothing and a notice for 11 calls Init(11).
            if (_metadata.Version < version)
            {
                Init(version);
            }
        }

        public void OnObjectsChange(DChangeset changeset)
        {
            // Subscribers are told only the ids of the changed objects.
            _objectNotifier.Notify(changeset.Changed);
        }

        public void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            _objectNotifier.Subscribe(ids, listener);
        }

        public void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            _objectNotifier.Unsubscribe(ids, listener);
        }

        private void Init(long version)
        {
            // Metadata and the type map are replaced together, so they always describe the same
            // version.
            _metadata = _serverApi.GetMetadata(version);
            // ToDictionary throws ArgumentException if two types share an id.
            _types = _metadata.Types.ToDictionary(x => x.Id, type => (INType)type);
        }
    }
}
