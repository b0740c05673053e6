// Stand-in for the document server's client library: the Ascon.Pilot.DataClasses types this
// project calls, written from its callers. Plain DTOs that JSON and XmlSerializer round-trip.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ascon.Pilot.Common;

namespace Ascon.Pilot.DataClasses
{
    /// <summary>
    /// Change is the same value as Update.
    /// </summary>
    public enum ChangeType { Create, Update, Change = Update }

    public class DRule
    {
        public Guid Id { get; set; }
        public ChangeType ChangeType { get; set; }
        public string FileExtension { get; set; }
    }

    public class DValue
    {
        public string StrValue { get; set; }
        public long? IntValue { get; set; }

        public static implicit operator DValue(string value) => new DValue { StrValue = value };
        public static implicit operator DValue(long value) => new DValue { IntValue = value };
        public static explicit operator string(DValue value) => value.StrValue;
    }

    public interface INFile
    {
        Guid Id { get; }
        string Name { get; }
        long Size { get; }
        int CreatorId { get; }
    }

    public class DFile : INFile, IProvideDto<DFile>
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public int CreatorId { get; set; }

        [JsonIgnore]
        public DFile Dto => this;
    }

    public class DFilesSnapshot
    {
        public List<DFile> Files { get; set; } = new List<DFile>();
        public string Reason { get; set; }
        public int CreatorId { get; set; }
    }

    public enum RelationType { File }

    public struct DRelation
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid TargetId { get; set; }
        public RelationType Type { get; set; }
    }

    public enum DState { Alive, InRecycleBin, Deleted }

    public interface INObject
    {
        Guid Id { get; }
        Dictionary<string, DValue> Attributes { get; }
        List<DRelation> Relations { get; }
        DObject Dto { get; }
        bool IsInRecycleBin();
        bool IsDeleted();
    }

    public class DObject : INObject
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public int TypeId { get; set; }
        public int CreatorId { get; set; }
        public DState State { get; set; }
        public Dictionary<string, DValue> Attributes { get; set; } = new Dictionary<string, DValue>();
        public DFilesSnapshot ActualFileSnapshot { get; set; } = new DFilesSnapshot();
        public List<DRelation> Relations { get; set; } = new List<DRelation>();

        [JsonIgnore]
        public DObject Dto => this;

        public bool IsInRecycleBin() => State == DState.InRecycleBin;
        public bool IsDeleted() => State == DState.Deleted;
    }

    public interface INChange
    {
        DObject New { get; }
    }

    public class DChange : INChange, IProvideDto<DChange>
    {
        public DChange() { }

        public DChange(DObject old, DObject @new)
        {
            Old = old;
            New = @new;
        }

        public DObject Old { get; set; }
        public DObject New { get; set; }

        [JsonIgnore]
        public DChange Dto => this;
    }

    public class DChangesetData
    {
        public Guid Identity { get; set; }
        public List<DChange> Changes { get; set; } = new List<DChange>();
        public List<Guid> NewFileBodies { get; set; } = new List<Guid>();
    }

    public class DChangeset
    {
        public List<Guid> Changed { get; set; } = new List<Guid>();
    }

    public class DMetadataChangeset
    {
        public long Version { get; set; }
    }

    public interface INType
    {
        int Id { get; }
        string Name { get; }
    }

    public class DType : INType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DMetadata
    {
        public long Version { get; set; }
        public List<DType> Types { get; set; } = new List<DType>();
    }

    public interface INPerson
    {
        int Id { get; }
    }

    public class DPerson : INPerson
    {
        public int Id { get; set; }
        public string Login { get; set; }
    }

    public enum ChangesetDataSource { }

    // Types that appear only in signatures of members nobody calls.
    public interface INOrganisationUnit { }
    public interface INMetadata { }
    public interface INSettings { }
    public interface INSettingsChange { }
    public interface INMessage { }
    public interface INChatMember { }
    public interface INHistoryItem { }
    public interface IResultListener<T> { }
    public class DPersonUpdateInfo { }
    public class DOrganisationUnitUpdateInfo { }
    public class OrganisationUnitChangeset { }
    public class PersonChangeset { }
    public class DSearchResult { }
    public class DGeometrySearchResult { }
    public class DNotificationChangeset { }
    public class ServerCommandResult { }
}
