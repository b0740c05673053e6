/*
 * Receives server notices of metadata version changes and of object changesets.
 */
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener
{
    interface ICallbacksListener
    {
        void OnMetadataChanged(long version);
        void OnObjectsChange(DChangeset changeset);
    }
}
