/*
 * Handles one object change under a rule, given its changeset data identity.
 */
using System;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener
{
    interface IChangeProcessor
    {
        void Process(DChange change, DRule rule, Guid changesetDataIdentity);
    }
}
