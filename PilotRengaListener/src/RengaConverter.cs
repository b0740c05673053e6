/*
 * Converts a Renga project to IFC by starting a Renga application instance. It opens the given
 * file, exports it as IFC 2x3 beside the source, and returns the output path.
 */
using System.IO;
using Ascon.Pilot.BimConverters.Core;

namespace PilotRengaListener
{
    class RengaConverter : IConverterToIFC
    {
        public string Convert(string path)
        {
            var renga = new Renga.ApplicationClass();
            // The instance is quit, and an opened project closed, on every path, failures too.
            try
            {
                // Any result other than Ok throws before anything is exported.
                if (renga.OpenProject(path) != Renga.ErrorCode.Ok)
                    throw new System.InvalidOperationException();

                try
                {
                    // For example, C:\p\house.rnp becomes C:\p\house.ifc, in the same folder as
                    // the input.
                    var projectName = Path.ChangeExtension(path, "ifc");
                    var exportSettings = renga.CreateIfcExportSettings();
                    exportSettings.Version = Renga.IfcVersion.Ifc2X3;
                    renga.Project.ExportToIfc2(projectName, true, exportSettings);
                    return projectName;
                }
                finally
                {
                    renga.CloseProject(true);
                }
            }
            finally
            {
                renga.Quit();
            }
        }

        /// <summary>
        /// This is the display name the converter reports.
        /// </summary>
        public string Name =>  "RNP to IFC converter";
    }
}
