/*
 * Turns MBN COM event callbacks into .NET delegate calls. Each sink class implements one events
 * interface and stores up to two handler delegates. Its constructor advises the sink to the
 * connection point it is given, so callbacks can arrive as soon as construction returns. Every
 * callback passes its arguments unchanged to the matching delegate, and a null delegate makes that
 * event a no-op. The EventsSink base keeps the connection point and advise cookie that Dispose
 * needs in order to unadvise, so a sink that is never disposed stays advised.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using MbnApi;

namespace PrivaLor
{
    /// <summary>
    /// Each delegate has the same parameters as its events-interface method, so a sink can forward
    /// a callback without converting anything.
    /// </summary>
    public delegate void OnInterfaceArrivalHandler(IMbnInterface newInterface);
    public delegate void OnInterfaceRemovalHandler(IMbnInterface oldInterface);
    public delegate void OnReadyStateChangeHandler(IMbnInterface newInterface);
    public delegate void OnHomeProviderAvailableHandler(IMbnInterface newInterface);
    public delegate void OnConnectCompleteHandler(IMbnConnection newConnection, uint requestID, int status);
    public delegate void OnDisconnectCompleteHandler(IMbnConnection newConnection, uint requestID, int status);
    public delegate void OnRegisterModeAvailableHandler(IMbnRegistration newInterface);
    public delegate void OnRegisterStateChangeHandler(IMbnRegistration newInterface);
    public delegate void OnRadioStateChangeHandler(IMbnRadio newInterface);
    public delegate void OnSetSoftwareRadioStateCompleteHandler(IMbnRadio newInterface, uint requestID, int status);

    /// <summary>Advises a connection point with the sink and unadvises it on Dispose.</summary>
    public abstract class EventsSink : IDisposable
    {
        /// <summary>
        /// This is null until Advise succeeds and null again after Dispose. A non-null value means
        /// an Unadvise is still owed.
        /// </summary>
        private IConnectionPoint connectionPoint;
        /// <summary>
        /// This is the cookie that point.Advise hands back. Unadvise accepts only this cookie to
        /// drop this sink.
        /// </summary>
        private int cookie;

        protected void Advise(IConnectionPoint point)
        {
            // The field is set only after Advise returns. If Advise throws, connectionPoint stays
            // null and a later Dispose does nothing.
            point.Advise(this, out cookie);
            connectionPoint = point;
        }

        public void Dispose()
        {
            // Clearing the field below means a second Dispose finds null and returns, so Dispose
            // can safely be called more than once.
            if (connectionPoint != null)
            {
                connectionPoint.Unadvise(cookie);
                connectionPoint = null;
            }
        }
    }

    /// <summary>
    /// Relays interface arrival and removal from the manager to the two delegates.
    /// </summary>
    public class InterfaceManagerEventsSink : EventsSink, IMbnInterfaceManagerEvents
    {
        private readonly OnInterfaceArrivalHandler onInterfaceArrival;
        private readonly OnInterfaceRemovalHandler onInterfaceRemoval;

        /// <summary>
        /// The delegates are stored before Advise, so a callback that comes during or right after
        /// advising finds them already set. The other sinks keep the same order.
        /// </summary>
        public InterfaceManagerEventsSink(OnInterfaceArrivalHandler onInterfaceArrival, OnInterfaceRemovalHandler onInterfaceRemoval, IConnectionPoint connectionPoint)
        {
            this.onInterfaceArrival = onInterfaceArrival;
            this.onInterfaceRemoval = onInterfaceRemoval;
            Advise(connectionPoint);
        }

        /// <summary>
        /// With a null handler the ?. operator skips the call, so a caller can subscribe to only
        /// one of the two events by passing null for the other.
        /// </summary>
        public void OnInterfaceArrival(IMbnInterface newInterface) { onInterfaceArrival?.Invoke(newInterface); }
        public void OnInterfaceRemoval(IMbnInterface oldInterface) { onInterfaceRemoval?.Invoke(oldInterface); }
    }

    /// <summary>
    /// Relays ready-state changes and home-provider availability for an interface.
    /// </summary>
    public class InterfaceEventsSink : EventsSink, IMbnInterfaceEvents
    {
        private readonly OnReadyStateChangeHandler onReadyStateChange;
        private readonly OnHomeProviderAvailableHandler onHomeProviderAvailable;

        public InterfaceEventsSink(OnReadyStateChangeHandler onReadyStateChange, OnHomeProviderAvailableHandler onHomeProviderAvailable, IConnectionPoint connectionPoint)
        {
            this.onReadyStateChange = onReadyStateChange;
            this.onHomeProviderAvailable = onHomeProviderAvailable;
            Advise(connectionPoint);
        }

        public void OnReadyStateChange(IMbnInterface newInterface) { onReadyStateChange?.Invoke(newInterface); }
        public void OnHomeProviderAvailable(IMbnInterface newInterface) { onHomeProviderAvailable?.Invoke(newInterface); }
    }

    /// <summary>
    /// Relays the completion of connect and disconnect requests. The request ID and the status come
    /// through unchanged.
    /// </summary>
    public class ConnectionEventsSink : EventsSink, IMbnConnectionEvents
    {
        private readonly OnConnectCompleteHandler onConnectComplete;
        private readonly OnDisconnectCompleteHandler onDisconnectComplete;

        public ConnectionEventsSink(OnConnectCompleteHandler onConnectComplete, OnDisconnectCompleteHandler onDisconnectComplete, IConnectionPoint connectionPoint)
        {
            this.onConnectComplete = onConnectComplete;
            this.onDisconnectComplete = onDisconnectComplete;
            Advise(connectionPoint);
        }

        public void OnConnectComplete(IMbnConnection newConnection, uint requestID, int status) { onConnectComplete?.Invoke(newConnection, requestID, status); }
        public void OnDisconnectComplete(IMbnConnection newConnection, uint requestID, int status) { onDisconnectComplete?.Invoke(newConnection, requestID, status); }
    }

    /// <summary>
    /// Relays registration-mode availability and register-state changes.
    /// </summary>
    public class RegistrationEventsSink : EventsSink, IMbnRegistrationEvents
    {
        private readonly OnRegisterModeAvailableHandler onRegisterModeAvailable;
        private readonly OnRegisterStateChangeHandler onRegisterStateChange;

        public RegistrationEventsSink(OnRegisterModeAvailableHandler onRegisterModeAvailable, OnRegisterStateChangeHandler onRegisterStateChange, IConnectionPoint connectionPoint)
        {
            this.onRegisterModeAvailable = onRegisterModeAvailable;
            this.onRegisterStateChange = onRegisterStateChange;
            Advise(connectionPoint);
        }

        public void OnRegisterModeAvailable(IMbnRegistration newInterface) { onRegisterModeAvailable?.Invoke(newInterface); }
        public void OnRegisterStateChange(IMbnRegistration newInterface) { onRegisterStateChange?.Invoke(newInterface); }
    }

    public class RadioEventsSink : EventsSink, IMbnRadioEvents
    {
        private readonly OnSetSoftwareRadioStateCompleteHandler onSetSoftwareRadioStateComplete;
        private readonly OnRadioStateChangeHandler onRadioStateChange;

        /// <summary>
        /// Unlike the other sinks, this constructor takes the completion handler first and the
        /// state-change handler second, which is the reverse of the callback order below. Callers
        /// must pass the handlers in this order.
        /// </summary>
        public RadioEventsSink(OnSetSoftwareRadioStateCompleteHandler onSetSoftwareRadioStateComplete, OnRadioStateChangeHandler onRadioStateChange, IConnectionPoint connectionPoint)
        {
            this.onSetSoftwareRadioStateComplete = onSetSoftwareRadioStateComplete;
            this.onRadioStateChange = onRadioStateChange;
            Advise(connectionPoint);
        }

        public void OnRadioStateChange(IMbnRadio newInterface) { onRadioStateChange?.Invoke(newInterface); }
        /// <summary>
        /// This passes the request ID and status through, as the connection sink's callbacks do.
        /// </summary>
        public void OnSetSoftwareRadioStateComplete(IMbnRadio newInterface, uint requestID, int status) { onSetSoftwareRadioStateComplete?.Invoke(newInterface, requestID, status); }
    }
}
