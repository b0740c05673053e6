using Ascon.Pilot.Server.Api.Contracts;

namespace PilotFilesListener
{
    /// <summary>
    /// Обертка над HttpPilotClient, которая позволяет создавать мокирую версию
    /// </summary>
    interface IPilotHttpClient
    {
        /// <summary>
        /// Returns the events API bound to the given callback.
        /// </summary>
        IEventsApi GetEventsApi(IEventsCallback callback);
    }
}
