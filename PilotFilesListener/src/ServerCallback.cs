/*
 * Receives server push notifications and forwards object changesets and metadata versions to every
 * registered listener. Listeners are kept in a HashSet, so registering the same listener twice has
 * no effect, and the order in which listeners are called is not defined. Client registers a
 * Backend here before building the rest of the pipeline.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using System;
using System.Collections.Generic;

namespace PilotFilesListener
{
    internal class ServerCallback : IServerCallback
    {
        private readonly HashSet<ICallbacksListener> _listeners = new HashSet<ICallbacksListener>();

        public void RegisterListener(ICallbacksListener listener)
        {
            _listeners.Add(listener);
        }

        public void NotifyChangeset(DChangeset changeset)
        {
            foreach (var callbacksListener in _listeners)
            {
                // Each listener gets the whole changeset.
                callbacksListener.OnObjectsChange(changeset);
            }
        }

        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset)
        {
            throw new NotImplementedException();
        }

        public void NotifyPersonChangeset(PersonChangeset changeset)
        {
            throw new NotImplementedException();
        }

        public void NotifyDMetadataChangeset(DMetadataChangeset changeset)
        {
            foreach (var callbacksListener in _listeners)
            {
                // Only the version is passed on; Backend decides whether to reload.
                callbacksListener.OnMetadataChanged(changeset.Version);
            }
        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
            throw new NotImplementedException();
        }

        public void NotifyGeometrySearchResult(DGeometrySearchResult searchResult)
        {
            throw new NotImplementedException();
        }

        public void NotifyDNotificationChangeset(DNotificationChangeset changeset)
        {
            throw new NotImplementedException();
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            throw new NotImplementedException();
        }
    }
}
