// Stand-in for the Mobile Broadband API (Windows' mbnapi COM library) and the modem behind it,
// which Mono does not have. It holds only what the service calls. Its one modem is described by
// the environment variables MBN_INTERFACE_ID, MBN_HOME_PROVIDER and MBN_FIRMWARE; with none of
// them set there is no interface. Its connection points keep the sinks advised to them, so that a
// caller can hand an event to them through ConnectionPoint.Sinks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace MbnApi
{
    public enum MBN_READY_STATE
    {
        MBN_READY_STATE_OFF = 0,
        MBN_READY_STATE_INITIALIZED = 1,
        MBN_READY_STATE_SIM_NOT_INSERTED = 2,
        MBN_READY_STATE_FAILURE = 4
    }

    public enum MBN_REGISTER_STATE
    {
        MBN_REGISTER_STATE_NONE = 0,
        MBN_REGISTER_STATE_DEREGISTERED = 1,
        MBN_REGISTER_STATE_SEARCHING = 2,
        MBN_REGISTER_STATE_HOME = 3
    }

    public enum MBN_RADIO
    {
        MBN_RADIO_OFF = 0,
        MBN_RADIO_ON = 1
    }

    public struct MBN_PROVIDER
    {
        public string providerName;
    }

    public struct MBN_INTERFACE_CAPS
    {
        public string firmwareInfo;
    }

    public interface IMbnInterface
    {
        string InterfaceID { get; }
        MBN_READY_STATE GetReadyState();
        MBN_PROVIDER GetHomeProvider();
        MBN_INTERFACE_CAPS GetInterfaceCapability();
    }

    public interface IMbnConnection
    {
        string InterfaceID { get; }
    }

    public interface IMbnRegistration
    {
        MBN_REGISTER_STATE GetRegisterState();
    }

    public interface IMbnRadio
    {
        MBN_RADIO SoftwareRadioState { get; }
    }

    public interface IMbnInterfaceManager
    {
        Array GetInterfaces();
    }

    public interface IMbnInterfaceManagerEvents
    {
        void OnInterfaceArrival(IMbnInterface newInterface);
        void OnInterfaceRemoval(IMbnInterface oldInterface);
    }

    public interface IMbnInterfaceEvents
    {
        void OnReadyStateChange(IMbnInterface newInterface);
        void OnHomeProviderAvailable(IMbnInterface newInterface);
    }

    public interface IMbnConnectionEvents
    {
        void OnConnectComplete(IMbnConnection newConnection, uint requestID, int status);
        void OnDisconnectComplete(IMbnConnection newConnection, uint requestID, int status);
    }

    public interface IMbnRegistrationEvents
    {
        void OnRegisterModeAvailable(IMbnRegistration newInterface);
        void OnRegisterStateChange(IMbnRegistration newInterface);
    }

    public interface IMbnRadioEvents
    {
        void OnRadioStateChange(IMbnRadio newInterface);
        void OnSetSoftwareRadioStateComplete(IMbnRadio newInterface, uint requestID, int status);
    }

    /// <summary>The one modem: an interface that also answers as its connection, registration and radio.</summary>
    public class MbnModem : IMbnInterface, IMbnConnection, IMbnRegistration, IMbnRadio
    {
        public string InterfaceID { get; set; }
        public string HomeProviderName { get; set; }
        public string FirmwareInfo { get; set; }
        public MBN_READY_STATE ReadyState { get; set; } = MBN_READY_STATE.MBN_READY_STATE_INITIALIZED;
        public MBN_REGISTER_STATE RegisterState { get; set; } = MBN_REGISTER_STATE.MBN_REGISTER_STATE_HOME;
        public MBN_RADIO SoftwareRadioState { get; set; } = MBN_RADIO.MBN_RADIO_ON;

        public MBN_READY_STATE GetReadyState() { return ReadyState; }
        public MBN_PROVIDER GetHomeProvider() { return new MBN_PROVIDER { providerName = HomeProviderName }; }
        public MBN_INTERFACE_CAPS GetInterfaceCapability() { return new MBN_INTERFACE_CAPS { firmwareInfo = FirmwareInfo }; }
        public MBN_REGISTER_STATE GetRegisterState() { return RegisterState; }
    }

    public class ConnectionPoint : IConnectionPoint
    {
        private readonly Dictionary<int, object> sinks = new Dictionary<int, object>();
        private int nextCookie = 1;

        public IEnumerable<object> Sinks
        {
            get { lock (sinks) return new List<object>(sinks.Values); }
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (sinks)
            {
                pdwCookie = nextCookie++;
                sinks.Add(pdwCookie, pUnkSink);
            }
        }

        public void Unadvise(int dwCookie)
        {
            lock (sinks) sinks.Remove(dwCookie);
        }

        /// <summary>
        /// These three throw in this stub. A real connection point returns its interface IID, its
        /// container, and an enumerator of the advised connections.
        /// </summary>
        public void GetConnectionInterface(out Guid pIID) { throw new NotImplementedException(); }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotImplementedException(); }
        public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
    }

    public class MbnInterfaceManager : IMbnInterfaceManager, IConnectionPointContainer
    {
        // Shared by every manager, as the one system service behind them is.
        private static readonly Dictionary<Guid, ConnectionPoint> connectionPoints = new Dictionary<Guid, ConnectionPoint>();

        public Array GetInterfaces()
        {
            string id = Environment.GetEnvironmentVariable("MBN_INTERFACE_ID");
            string provider = Environment.GetEnvironmentVariable("MBN_HOME_PROVIDER");
            string firmware = Environment.GetEnvironmentVariable("MBN_FIRMWARE");
            if (id == null && provider == null && firmware == null)
                return new IMbnInterface[0];
            return new IMbnInterface[] { new MbnModem { InterfaceID = id, HomeProviderName = provider, FirmwareInfo = firmware } };
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            lock (connectionPoints)
            {
                // Any riid gets a point here, created on first request. A real COM container
                // answers only the events interfaces it supports and fails with
                // CONNECT_E_NOCONNECTION for others.
                if (!connectionPoints.TryGetValue(riid, out ConnectionPoint point))
                    connectionPoints.Add(riid, point = new ConnectionPoint());
                ppCP = point;
            }
        }

        /// <summary>
        /// This throws in this stub. A real container returns an enumerator over its connection
        /// points.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }
    }
}
