/*
 * Stand-in for FishNet (InstanceFinder, the transport, server and client managers, the Tugboat
 * transport) and for FishySteamworks, its Steam transport. Plain state, no sockets: a connection
 * that is started becomes Started on its next IterateIncoming, which the transport manager calls
 * every frame once initialised.
 */
using System.Collections;
using System.Linq;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>
        /// Each call searches the scene again and takes the first active object found; FishNet's
        /// InstanceFinder reaches these managers through its NetworkManager instead.
        /// </summary>
        public static TransportManager TransportManager => Object.FindObjectsOfType<TransportManager>(false).FirstOrDefault();
        public static ServerManager ServerManager => Object.FindObjectsOfType<ServerManager>(false).FirstOrDefault();
        public static ClientManager ClientManager => Object.FindObjectsOfType<ClientManager>(false).FirstOrDefault();
        public static bool IsServer => ServerManager != null && ServerManager.Started;
    }
}

namespace FishNet.Managing.Transporting
{
    public class TransportManager : MonoBehaviour
    {
        public Transport Transport;

        /// <summary>Takes the transport on its object when none is set, and starts the ticks.</summary>
        public void InitializeOnce_Internal()
        {
            if (Transport == null) Transport = GetComponent<Transport>();
            StartCoroutine(Tick());
        }

        private IEnumerator Tick()
        {
            while (true)
            {
                IterateIncoming(true);
                IterateIncoming(false);
                IterateOutgoing(true);
                IterateOutgoing(false);
                yield return null;
            }
        }

        public void IterateIncoming(bool server) => Transport.IterateIncoming(server);
        public void IterateOutgoing(bool server) => Transport.IterateOutgoing(server);
        public string GetConnectionAddress(int id) => Transport.GetConnectionAddress(id);
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        public bool Started => GetComponent<TransportManager>().Transport.GetConnectionState(true) == LocalConnectionState.Started;
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public bool Started => GetComponent<TransportManager>().Transport.GetConnectionState(false) == LocalConnectionState.Started;
    }
}

namespace FishNet.Transporting
{
    public enum LocalConnectionState { Stopped, Starting, Started, Stopping }

    public abstract class Transport : MonoBehaviour
    {
        private LocalConnectionState server, client;
        private int maximumClients = 4095;
        private string clientAddress = "localhost";

        public virtual bool StartConnection(bool asServer)
        {
            if (GetConnectionState(asServer) != LocalConnectionState.Stopped) return false;
            Set(asServer, LocalConnectionState.Starting);
            return true;
        }

        public virtual bool StopConnection(bool asServer)
        {
            if (GetConnectionState(asServer) == LocalConnectionState.Stopped) return false;
            Set(asServer, LocalConnectionState.Stopped);
            return true;
        }

        public virtual void Shutdown()
        {
            Set(true, LocalConnectionState.Stopped);
            Set(false, LocalConnectionState.Stopped);
        }

        public void IterateIncoming(bool asServer)
        {
            if (GetConnectionState(asServer) == LocalConnectionState.Starting) Set(asServer, LocalConnectionState.Started);
        }

        /// <summary>
        /// Nothing is sent here, unlike FishNet's transports, which send their queued outgoing data
        /// in this call.
        /// </summary>
        public void IterateOutgoing(bool asServer) { }

        public LocalConnectionState GetConnectionState(bool asServer) => asServer ? server : client;
        public virtual void SetMaximumClients(int value) => maximumClients = value;
        public int GetMaximumClients() => maximumClients;
        public virtual void SetClientAddress(string address) => clientAddress = address;
        public string GetClientAddress() => clientAddress;
        public abstract string GetConnectionAddress(int connectionId);

        /// <summary>
        /// State changes here raise no events, unlike FishNet's transports, which report each local
        /// connection state change through their OnServerConnectionState and
        /// OnClientConnectionState events.
        /// </summary>
        private void Set(bool asServer, LocalConnectionState state)
        {
            if (asServer) server = state;
            else client = state;
        }
    }
}

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
        private ushort port = 7770;

        public void SetPort(ushort value) => port = value;
        public ushort GetPort() => port;

        // every peer is on this machine
        public override string GetConnectionAddress(int connectionId) => "127.0.0.1";
    }
}

namespace FishySteamworks
{
    public class FishySteamworks : Transport
    {
        public override bool StartConnection(bool server) => server ? StartServer() : base.StartConnection(false);
        public bool StartServer() => base.StartConnection(true);
        public override bool StopConnection(bool server) => base.StopConnection(server);
        public override void SetMaximumClients(int value) => base.SetMaximumClients(value);
        public override void SetClientAddress(string address) => base.SetClientAddress(address);
        public override void Shutdown() => base.Shutdown();

        // a peer's address is its SteamID, which Steam would report; there are no peers here
        public override string GetConnectionAddress(int connectionId) => "";
    }
}
