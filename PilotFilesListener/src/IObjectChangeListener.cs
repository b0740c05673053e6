/*
 * Receives the ids of changed objects that the listener subscribed to.
 */
using System;
using System.Collections.Generic;

namespace PilotFilesListener
{
    interface IObjectChangeListener
    {
        void Notify(IEnumerable<Guid> ids);
    }
}
