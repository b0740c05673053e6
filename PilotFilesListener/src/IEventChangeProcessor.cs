/*
 * Handles a batch of changeset data under one rule.
 */
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener
{
    interface IEventChangeProcessor
    {
        void Process(DChangesetData[] changes, DRule rule);
    }
}
