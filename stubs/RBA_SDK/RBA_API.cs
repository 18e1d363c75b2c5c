// Stand-in for Ingenico's RBA_SDK (the vendor SDK for its PIN pads cannot be had here): RBA_API's static
// members and the RBASDK instance class, whose connection is a simulated pad (Pad.cs).
using System;
using System.Collections.Generic;

namespace RBA_SDK
{
    public static class RBA_API
    {
        public static Action<string> logHandler;

        public static ERROR_ID Initialize() { return ERROR_ID.RBA_OK; }

        public static ERROR_ID Shutdown() { return ERROR_ID.RBA_OK; }

        public static string GetVersion() { return typeof(RBA_API).Assembly.GetName().Version.ToString(3); }

        public static ERROR_ID SetDefaultLogLevel(LOG_LEVEL level) { LogLevel = level; return ERROR_ID.RBA_OK; }

        internal static LOG_LEVEL LogLevel;

        public class RBASDK : IDisposable
        {
            private static int _instances;
            private readonly int _id;
            private readonly string _name;
            private Action _connectedHandler;
            public Action disconnectHandler;
            public Action<MESSAGE_ID> pinpadHandler;
            internal Pad Pad;

            public RBASDK(string name)
            {
                _name = name;
                _id = System.Threading.Interlocked.Increment(ref _instances);
            }

            public int GetInstanceId() { return _id; }
            public string GetInstanceName() { return _name; }
            public ERROR_ID SetNotifyRbaConnected(Action handler) { _connectedHandler = handler; return ERROR_ID.RBA_OK; }
            /// <summary>
            /// The timeouts are ignored in this stub, and the call always returns RBA_OK without
            /// applying them.
            /// </summary>
            public ERROR_ID SetCommTimeouts(SETTINGS_COMM_TIMEOUTS timeouts) { return ERROR_ID.RBA_OK; }

            /// <summary>
            /// Connect in this stub opens no link: it ignores every setting except interface_id,
            /// which it only logs, and always succeeds by creating a simulated Pad and firing the
            /// connected handler at once. The vendor SDK instead connects to the device over the
            /// chosen interface.
            /// </summary>
            public ERROR_ID Connect(SETTINGS_COMMUNICATION settings)
            {
                Pad = new Pad(this);
                Log("Connect: interface " + settings.interface_id);
                _connectedHandler?.Invoke();
                return ERROR_ID.RBA_OK;
            }

            public ERROR_ID Disconnect()
            {
                if (Pad == null) return ERROR_ID.NOT_CONNECTED;
                Pad.Dispose();
                Pad = null;
                disconnectHandler?.Invoke();
                return ERROR_ID.RBA_OK;
            }

            public CONNECTION_STATUS GetConnectionStatus() { return Pad != null ? CONNECTION_STATUS.CONS_CONNECTED : CONNECTION_STATUS.DISCONNECTED; }

            public ERROR_ID SetParam(PARAMETER_ID id, string value) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.SetParam(id, value, false); }
            public ERROR_ID SetParam(PARAMETER_ID id, byte[] value) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.SetParam(id, value, false); }
            public ERROR_ID AddParam(PARAMETER_ID id, string value) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.SetParam(id, value, true); }
            public ERROR_ID AddParam(PARAMETER_ID id, byte[] value) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.SetParam(id, value, true); }
            public ERROR_ID AddTagParam(MESSAGE_ID msg, int tag, string value) { return AddTagParam(msg, tag, System.Text.Encoding.ASCII.GetBytes(value ?? "")); }
            public ERROR_ID AddTagParam(MESSAGE_ID msg, int tag, byte[] value) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.AddTag(tag, value); }
            public ERROR_ID ProcessMessage(MESSAGE_ID msg) { return Pad == null ? ERROR_ID.NOT_CONNECTED : Pad.Process(msg); }

            public string GetParam(PARAMETER_ID id, out ERROR_ID result)
            {
                result = ERROR_ID.NOT_CONNECTED;
                return Pad == null ? null : Pad.GetParam(id, out result);
            }

            public int GetTagParamLen(MESSAGE_ID msg) { return Pad == null ? 0 : Pad.NextTagLength(msg); }
            public int GetTagParam(MESSAGE_ID msg, out byte[] value)
            {
                value = null;
                return Pad == null ? 0 : Pad.NextTag(msg, out value);
            }

            public void Dispose() { if (Pad != null) Disconnect(); }

            // The SDK's trace lines start with the instance id ("<I=01 ..."), which RaldaRio reads back.
            internal void Log(string msg)
            {
                if (LogLevel == LOG_LEVEL.TRACE)
                    logHandler?.Invoke(string.Format("<I={0:D2} '{1}'> {2}\r", _id, _name, msg));
            }
        }
    }
}
