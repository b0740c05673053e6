// Stand-in for the modelling application's automation API (namespace Renga), written from
// RengaConverter: opens a model file and exports a small IFC (STEP) text made from it.
using System;
using System.IO;

namespace Renga
{
    public enum ErrorCode { Ok, Fail }

    public enum IfcVersion { Ifc2X3, Ifc4 }

    public class IfcExportSettings
    {
        public IfcVersion Version { get; set; }
    }

    public class ApplicationClass
    {
        public Project Project { get; private set; }

        /// <summary>
        /// Ok for a readable file that is not empty, Fail otherwise.
        /// </summary>
        public ErrorCode OpenProject(string path)
        {
            try
            {
                var size = File.ReadAllBytes(path).Length;
                if (size == 0)
                    return ErrorCode.Fail;
                Project = new Project(Path.GetFileNameWithoutExtension(path), size);
                return ErrorCode.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return ErrorCode.Fail;
            }
        }

        public IfcExportSettings CreateIfcExportSettings() => new IfcExportSettings();

        public void CloseProject(bool discardChanges) => Project = null;

        public void Quit() => Project = null;
    }

    public class Project
    {
        private readonly string _name;
        private readonly long _size;

        public Project(string name, long size)
        {
            _name = name;
            _size = size;
        }

        public void ExportToIfc2(string path, bool overwrite, IfcExportSettings settings)
        {
            if (!overwrite && File.Exists(path))
                throw new IOException(path + " exists");
            File.WriteAllText(path, string.Join("\n",
                "ISO-10303-21;",
                "HEADER;",
                $"FILE_DESCRIPTION(('source size {_size} bytes'),'2;1');",
                $"FILE_NAME('{_name}.ifc','{DateTime.UtcNow:s}',(''),(''),'','','');",
                $"FILE_SCHEMA(('{settings.Version.ToString().ToUpperInvariant()}'));",
                "ENDSEC;",
                "DATA;",
                $"#1=IFCPROJECT('{Guid.NewGuid():N}',$,'{_name}',$,$,$,$,$,$);",
                "ENDSEC;",
                "END-ISO-10303-21;", ""));
        }
    }
}
