/*
 * Handles the service's Mobile Broadband events. Connection points come from a new
 * MbnInterfaceManager, and the sinks in the fields relay COM callbacks into the Process methods,
 * which log what happened. Each log line goes to the log file with a timestamp and to the console
 * without one. Reading a property of an event object can throw, so the handlers log the
 * exception's HRESULT and message rather than let it escape back to the event source. When an
 * interface reaches the initialized ready state, the handler rereads the registry settings and
 * compares the modem firmware with the preferred version.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using PrivaLor.Utility;
using MbnApi;

namespace PrivaLor
{
    public partial class ZalriNex
    {
        private OnInterfaceArrivalHandler m_OnInterfaceArrivalEventDelegate;
        private OnInterfaceRemovalHandler m_OnInterfaceRemovalEventDelegate;
        private OnReadyStateChangeHandler m_OnReadyStateChangeEventDelegate;
        private OnHomeProviderAvailableHandler m_OnHomeProviderAvailableEventDelegate;
        private OnConnectCompleteHandler m_OnConnectCompleteEventDelegate;
        private OnDisconnectCompleteHandler m_OnDisconnectCompleteEventDelegate;
        private OnRegisterStateChangeHandler m_OnRegisterStateChangeEventDelegate;
        private OnRadioStateChangeHandler m_OnRadioStateChangeEventDelegate;

        /// <summary>
        /// Each sink stays advised until it is disposed, so these fields are what allow the service
        /// to unadvise them later.
        /// </summary>
        private InterfaceManagerEventsSink m_InterfaceManagerEventsSink;
        private InterfaceEventsSink m_InterfaceEventsSink;
        private ConnectionEventsSink m_ConnectionEventsSink;
        private RegistrationEventsSink m_RegistrationEventsSink;
        private RadioEventsSink m_RadioEventsSink;

        private IConnectionPoint GetConnectionPoint(Guid eventsInterface)
        {
            // Each call creates a new manager and casts it to the COM container interface. The
            // point returned is the one registered for the IID passed in.
            IConnectionPointContainer container = (IConnectionPointContainer)new MbnInterfaceManager();
            container.FindConnectionPoint(ref eventsInterface, out IConnectionPoint connectionPoint);
            return connectionPoint;
        }

        /// <summary>
        /// typeof(...).GUID is the IID declared on the interop interface, which is the key
        /// FindConnectionPoint matches. Each helper below differs only in which events interface it
        /// passes.
        /// </summary>
        private IConnectionPoint GetMbnInterfaceManagerEventsConnectionPoint() { return GetConnectionPoint(typeof(IMbnInterfaceManagerEvents).GUID); }
        private IConnectionPoint GetMbnInterfaceEventsConnectionPoint() { return GetConnectionPoint(typeof(IMbnInterfaceEvents).GUID); }
        private IConnectionPoint GetMbnConnectionEventsConnectionPoint() { return GetConnectionPoint(typeof(IMbnConnectionEvents).GUID); }
        private IConnectionPoint GetMbnRegistrationEventsConnectionPoint() { return GetConnectionPoint(typeof(IMbnRegistrationEvents).GUID); }
        private IConnectionPoint GetMbnRadioEventsConnectionPoint() { return GetConnectionPoint(typeof(IMbnRadioEvents).GUID); }

        private void LogEvent(string message)
        {
            // The timestamp has a colon before the milliseconds, not a dot. The console copy gets
            // no timestamp.
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + message);
            Console.WriteLine(message);
        }

        /// <summary>Logs what describe returns, or the exception that reading the event's object raised.</summary>
        private void LogEvent(Func<string> describe)
        {
            try
            {
                // The message is built only here, inside the try. Passing a lambda instead of a
                // string defers the COM property reads into this block, so a failing read is
                // logged instead of being thrown.
                LogEvent(describe());
            }
            catch (Exception ex)
            {
                LogEvent(ParseExceptionCode(ex));
            }
        }

        /// <summary>currentCarrier becomes the home provider's name of the first MBN interface, or null.</summary>
        private void GetCurrentCarrier()
        {
            // The field is reset first, so a failure or an empty interface list leaves null
            // instead of the previous carrier.
            currentCarrier = null;
            try
            {
                Array interfaces = ((IMbnInterfaceManager)new MbnInterfaceManager()).GetInterfaces();
                if (interfaces != null && interfaces.Length > 0)
                {
                    // Only the interface at index 0 is considered, even when several are present.
                    currentCarrier = ((IMbnInterface)interfaces.GetValue(0)).GetHomeProvider().providerName;
                }
            }
            catch (Exception ex)
            {
                LogEvent(ParseExceptionCode(ex));
            }
            // This is logged even when nothing was found, and then the text ends right after the
            // equals sign.
            LogEvent("currentCarrier = " + currentCarrier);
        }

        private void ProcessOnInterfaceArrival(IMbnInterface newInterface)
        {
            // Both the ID and the ready state are read inside the lambda, so a throwing read is
            // caught by LogEvent.
            LogEvent(() => "OnInterfaceArrival: " + newInterface.InterfaceID + ", ready state " + newInterface.GetReadyState());
        }

        private void ProcessOnInterfaceRemoval(IMbnInterface oldInterface)
        {
            LogEvent(() => "OnInterfaceRemoval: " + oldInterface.InterfaceID);
        }

        /// <summary>
        /// When the interface is initialized the settings are read again, since a new SIM may have
        /// brought another carrier, and the modem's firmware is compared with the preferred version.
        /// </summary>
        private void ProcessOnReadyStateChange(IMbnInterface newInterface)
        {
            // This handler uses its own try instead of LogEvent(Func) because it takes several
            // steps that can throw, the registry read among them.
            try
            {
                MBN_READY_STATE readyState = newInterface.GetReadyState();
                LogEvent("OnReadyStateChange: " + newInterface.InterfaceID + ", ready state " + readyState);
                // Every other ready state stops here, after it has been logged.
                if (readyState != MBN_READY_STATE.MBN_READY_STATE_INITIALIZED)
                    return;

                ReadRegistryKey();
                // The string != is an ordinal, case-sensitive comparison. Only the exact value
                // AUTO, together with a non-empty preferred version, goes on to the firmware
                // check.
                if (fwUpdate != ZalriNex.AUTO || string.IsNullOrEmpty(preferredVer))
                    return;

                string firmware = newInterface.GetInterfaceCapability().firmwareInfo;
                // The branches below read the sign of the result as firmware compared with
                // preferred. Below zero means the preferred version is newer; above zero means it
                // is older, which counts as due only when downgrade is allowed. Null means the two
                // could not be compared.
                int? result = VersionCompare(firmware, preferredVer);
                // Each branch only logs its verdict; nothing here starts an update.
                if (result == null)
                    LogEvent($"Firmware {firmware} and preferred version {preferredVer} cannot be compared. No firmware update.");
                else if (result < 0)
                    LogEvent($"Preferred version {preferredVer} is newer than firmware {firmware}. Firmware update is due.");
                else if (result == 0)
                    LogEvent($"Firmware {firmware} is the preferred version. No firmware update.");
                else if (allowDowngrade)
                    LogEvent($"Preferred version {preferredVer} is older than firmware {firmware} and DownGrade is allowed. Firmware update is due.");
                else
                    LogEvent($"Preferred version {preferredVer} is older than firmware {firmware} and DownGrade is not allowed. No firmware update.");
            }
            catch (Exception ex)
            {
                // Any exception ends the handler after it is logged, including one from the
                // registry read or from reading the capability.
                LogEvent(ParseExceptionCode(ex));
            }
        }

        private void ProcessOnHomeProviderAvailable(IMbnInterface newInterface)
        {
            // GetHomeProvider is called inside the lambda, so a provider that can't be read is
            // logged as an exception.
            LogEvent(() => "OnHomeProviderAvailable: " + newInterface.InterfaceID + ", home provider " + newInterface.GetHomeProvider().providerName);
        }

        private void ProcessOnConnectComplete(IMbnConnection newConnection, uint requestID, int status)
        {
            // Status is formatted as eight hex digits of its two's-complement bits: a status of -1
            // prints as 0xFFFFFFFF.
            LogEvent(() => "OnConnectComplete: " + newConnection.InterfaceID + ", request " + requestID + ", status 0x" + status.ToString("X8"));
        }

        private void ProcessOnDisconnectComplete(IMbnConnection newConnection, uint requestID, int status)
        {
            LogEvent(() => "OnDisconnectComplete: " + newConnection.InterfaceID + ", request " + requestID + ", status 0x" + status.ToString("X8"));
        }

        private void ProcessOnRegisterStateChange(IMbnRegistration newInterface)
        {
            // When the registration object does not also implement IMbnInterface, the as-cast
            // gives null, ?. yields null, and the ID part of the message is empty.
            LogEvent(() => "OnRegisterStateChange: " + (newInterface as IMbnInterface)?.InterfaceID + ", register state " + newInterface.GetRegisterState());
        }

        private void ProcessOnRadioStateChange(IMbnRadio newInterface)
        {
            // The ID is found the same way as in the register-state handler, so it is empty when
            // the radio object is not also an IMbnInterface.
            LogEvent(() => "OnRadioStateChange: " + (newInterface as IMbnInterface)?.InterfaceID + ", software radio state " + newInterface.SoftwareRadioState);
        }
    }
}
