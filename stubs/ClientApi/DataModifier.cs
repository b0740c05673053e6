// Stand-in for the document server's client library: the Ascon.Pilot.DataModifier types this
// project calls, written from its callers. Modifier builds changes and hands them to the backend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;

namespace Ascon.Pilot.DataModifier
{
    public interface IModifierBackend
    {
        INObject GetObject(Guid id);
        IReadOnlyDictionary<int, INType> GetTypes();
        INPerson CurrentPerson();
        bool Apply(Guid id, IEnumerable<INChange> changes, IEnumerable<Guid> newFileBodies,
            ChangesetDataSource source = default(ChangesetDataSource));
    }

    public interface IBackend : IModifierBackend { }

    public interface IMessagesBackend { }

    public interface IFileStorageProvider
    {
        Stream Open(Guid id);
    }

    public static class BackendExtensions
    {
        public static INType GetType(this IBackend backend, string name) =>
            backend.GetTypes().Values.First(x => x.Name == name);
    }

    public class Modifier
    {
        public const string PROJECT_FILE_TYPE = "project_file";
        public const string TITLE_ATTRIBUTE = "Title 4C281306-E329-423A-AF45-7B39EC30273F";

        private readonly IBackend _backend;
        private readonly Dictionary<Guid, ObjectBuilder> _builders = new Dictionary<Guid, ObjectBuilder>();
        private readonly List<Guid> _newFileBodies = new List<Guid>();

        public Modifier(IBackend backend)
        {
            _backend = backend;
        }

        public ObjectBuilder EditObject(INObject obj) => EditObject(obj.Id);

        public ObjectBuilder EditObject(Guid id)
        {
            if (!_builders.TryGetValue(id, out var builder))
            {
                var old = _backend.GetObject(id).Dto;
                var copy = JsonSerializer.Deserialize<DObject>(JsonSerializer.Serialize(old));
                _builders[id] = builder = new ObjectBuilder(this, new DChange(old, copy));
            }
            return builder;
        }

        public ObjectBuilder CreateObject(Guid id, Guid parentId, INType type)
        {
            var obj = new DObject { Id = id, ParentId = parentId, TypeId = type.Id, CreatorId = PersonId };
            obj.ActualFileSnapshot.CreatorId = PersonId;
            return _builders[id] = new ObjectBuilder(this, new DChange(null, obj));
        }

        public ObjectBuilder CreateProjectFile(Guid id, Guid parentId, string name) =>
            CreateObject(id, parentId, _backend.GetType(PROJECT_FILE_TYPE)).SetAttribute(TITLE_ATTRIBUTE, name);

        public void AddRelation(Guid sourceId, Guid targetId, RelationType type, string name) =>
            EditObject(sourceId).Change.New.Relations.Add(new DRelation { Id = Guid.NewGuid(), Name = name, TargetId = targetId, Type = type });

        public void Apply() => _backend.Apply(Guid.NewGuid(), _builders.Values.Select(x => x.Change).ToList(), _newFileBodies);

        internal int PersonId => _backend.CurrentPerson().Id;

        internal void AddFileBody(Guid id) => _newFileBodies.Add(id);
    }

    public class ObjectBuilder
    {
        private readonly Modifier _modifier;

        internal ObjectBuilder(Modifier modifier, DChange change)
        {
            _modifier = modifier;
            Change = change;
        }

        public DChange Change { get; }

        public ObjectBuilder SetAttribute(string name, DValue value)
        {
            Change.New.Attributes[name] = value;
            return this;
        }

        public ObjectBuilder CreateSnapshot(string reason)
        {
            Change.New.ActualFileSnapshot = new DFilesSnapshot { Reason = reason, CreatorId = _modifier.PersonId };
            return this;
        }

        public IProvideDto<DFile> AddLocalFile(Guid id, string name, DateTime created, DateTime accessed, DateTime modified, IFileStorageProvider storage)
        {
            long size;
            using (var stream = storage.Open(id))
                size = stream.Length;
            var file = new DFile { Id = id, Name = name, Size = size, CreatorId = _modifier.PersonId };
            Change.New.ActualFileSnapshot.Files.Add(file);
            _modifier.AddFileBody(id);
            return file;
        }
    }
}
