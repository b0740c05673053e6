/*
 * Combines the backend, messages and modifier interfaces with subscribing listeners to changes of
 * given object ids.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataModifier;

namespace PilotFilesListener
{
    interface IDataSource : IBackend, IMessagesBackend, IModifierBackend
    {
        void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener);
        void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener);
    }
}
