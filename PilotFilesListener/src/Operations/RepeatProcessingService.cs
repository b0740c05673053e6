/*
 * Reruns processing for one Pilot object by passing its current state to the change processor as
 * if it had just changed. The change type is Create when the object has no live IFC_SOURCE target
 * and Update otherwise.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using System;
using System.Linq;


namespace PilotFilesListener.Operations
{
    internal class RepeatProcessingService : IRepeatProcessingService, IFileOperationManager
    {
        private readonly IChangeProcessor _changeProcess;
        private readonly IBackend _dataSource;

        public RepeatProcessingService(IChangeProcessor changeProcess, IBackend dataSource)
        {
            _changeProcess = changeProcess;
            _dataSource = dataSource;
        }

        public void Process(Guid ifcObjectId)
        {
            var file = _dataSource.GetObject(ifcObjectId);
            if (file == null)
                throw new ArgumentException($"Object {ifcObjectId} is not found.");
            // A null old state with the current Dto as the new state presents the object as a
            // fresh change. Each run is given a new Guid.
            var change = new DChange(null, file.Dto);
            var rule = new DRule { ChangeType = GetChangeType(file) };
            _changeProcess.Process(change, rule, Guid.NewGuid());
        }

        private ChangeType GetChangeType(INObject sourceFile)
        {
            return GetFirstNotDeletedRelation(sourceFile).Id == Guid.Empty ? ChangeType.Create : ChangeType.Update;
        }

        /// <summary>
        /// Returns the first IFC_SOURCE relation whose target still exists and is neither in the
        /// recycle bin nor deleted. An empty DRelation, whose id is Guid.Empty, signals that there
        /// is none.
        /// </summary>
        private DRelation GetFirstNotDeletedRelation(INObject sourceFile)
        {
            foreach (var relation in sourceFile.Relations.Where(x => x.Name == "IFC_SOURCE"))
            {
                var drawing = _dataSource.GetObject(relation.TargetId);
                if (drawing == null || drawing.IsInRecycleBin() || drawing.IsDeleted())
                    continue;
                return relation;
            }
            return new DRelation();
        }
    }
}
