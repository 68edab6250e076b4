// Stand-in for the framework's messaging and client library, and for the core server that
// commands the machine: a diagnostic client connects to the stand-in CoreServer, whose Publish
// hands a message to every connected client. Only the members the service calls.
using System;
using System.Collections.Generic;

namespace Bravevia.Phoenix.Messaging
{
    public enum ConnectionType { Local, Client }

    public class EndPoint
    {
        public ConnectionType Type { get; set; }
        public string Identity { get; set; }
    }

    public interface IMQClient
    {
        EndPoint EndPoint { get; }
    }

    public interface IMonitoredMQClient : IMQClient
    {
    }

    public class MQFactory
    {
        private readonly EndPoint endPoint;
        private readonly bool monitored;

        public MQFactory(EndPoint endPoint, bool monitored)
        {
            this.endPoint = endPoint;
            this.monitored = monitored;
        }

        public IMQClient CreateClient() => monitored ? new MonitoredMQClient(endPoint) : new MQClient(endPoint);
    }

    internal class MQClient : IMQClient
    {
        public MQClient(EndPoint endPoint) => EndPoint = endPoint;
        public EndPoint EndPoint { get; }
    }

    internal class MonitoredMQClient : MQClient, IMonitoredMQClient
    {
        public MonitoredMQClient(EndPoint endPoint) : base(endPoint) { }
    }

    public class PubMessage
    {
    }

    public class DiagnosticsPubMessage : PubMessage
    {
        public Counter Counter { get; set; } = new Counter();
        public List<RepMessage> Messages { get; set; }
    }

    public class Counter
    {
        public int Request { get; set; }
        public int Response { get; set; }
        public int Queue { get; set; }
        public int Publish { get; set; }
        public int ClientError { get; set; }
        public int ServerError { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class RepMessage
    {
        public DateTime CreateTime { get; set; }
        public TimeInfo TimeInfo { get; set; }
    }

    public class TimeInfo
    {
        public DateTime Start { get; set; }
        public DateTime RequestSerialize { get; set; }
        public DateTime Request { get; set; }
        public DateTime RequestDeserialize { get; set; }
        public DateTime Queue { get; set; }
        public DateTime Execute { get; set; }
        public DateTime ResponseSerialize { get; set; }
        public DateTime Response { get; set; }
        public DateTime End { get; set; }
    }

    /// <summary>A reply to a request for values, one item per key.</summary>
    public class ValueRepMessage : RepMessage
    {
        public List<ValueItem> Items { get; set; }
    }

    public class ValueItem
    {
        public string Key { get; set; }
    }

    /// <summary>A reply to method calls, one item per method.</summary>
    public class CallRepMessage : RepMessage
    {
        public List<CallItem> Items { get; set; }
    }

    public class CallItem
    {
        public string MethodName { get; set; }
    }

    public interface IDiagnosticClient : IDisposable
    {
        event EventHandler<PubMessage> DataReceived;
        void Connect();
    }

    public class MQDiagnosticFactory
    {
        public MQDiagnosticFactory(EndPoint endPoint)
        {
        }

        public IDiagnosticClient CreateMQDiagnosticClient() => new DiagnosticClient();
    }

    public static class CoreServer
    {
        private static readonly List<DiagnosticClient> clients = new List<DiagnosticClient>();

        /// <summary>Publishes the message to every connected diagnostic client.</summary>
        public static void Publish(PubMessage message)
        {
            DiagnosticClient[] connected;
            lock (clients) connected = clients.ToArray();
            foreach (var client in connected)
            {
                client.Receive(message);
            }
        }

        internal static void Subscribe(DiagnosticClient client)
        {
            lock (clients) clients.Add(client);
        }

        internal static void Unsubscribe(DiagnosticClient client)
        {
            lock (clients) clients.Remove(client);
        }
    }

    internal class DiagnosticClient : IDiagnosticClient
    {
        public event EventHandler<PubMessage> DataReceived;

        public void Connect() => CoreServer.Subscribe(this);

        public void Dispose() => CoreServer.Unsubscribe(this);

        internal void Receive(PubMessage message) => DataReceived?.Invoke(this, message);
    }
}

namespace Bravevia.Phoenix.ClientLib
{
    using Bravevia.Phoenix.Messaging;

    public class ClientLib
    {
        protected ClientLib(IMQClient client)
        {
            Client = client;
        }

        public IMQClient Client { get; }
    }
}
