/*
 * Subclasses HttpPilotClient to implement IPilotHttpClient by forwarding GetEventsApi to the base
 * client.
 */
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;

namespace PilotFilesListener
{
    internal class PilotHttpClientWrapper : HttpPilotClient, IPilotHttpClient
    {
        public PilotHttpClientWrapper(string url, System.Net.IWebProxy proxy = null)
            : base(url, proxy)
        {
        }

        IEventsApi IPilotHttpClient.GetEventsApi(IEventsCallback callback)
        {
            return base.GetEventsApi(callback);
        }
    }
}
