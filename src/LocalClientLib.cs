/*
 * Supplies one shared client library, created on first access from a message-queue client for a
 * local endpoint with the identity NCSTUDIOSVC; the `new` Instance hides the base class's.
 */
using Bravevia.Phoenix.ClientLib;
using Bravevia.Phoenix.Messaging;

namespace NcStudioSvc
{
    public class LocalClientLib : Bravevia.Phoenix.ClientLib.ClientLib
    {
        private static LocalClientLib instance;
        public static new LocalClientLib Instance => instance ?? (instance = new LocalClientLib(new MQFactory(new EndPoint{Type = ConnectionType.Local, Identity = "NCSTUDIOSVC"}, true).CreateClient() as IMonitoredMQClient));
        protected LocalClientLib(IMonitoredMQClient client) : base(client)
        {
        }
    }
}
