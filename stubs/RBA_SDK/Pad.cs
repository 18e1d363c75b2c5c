// Stand-in pad behind the RBA_SDK stand-in: answers each message from what it was sent.
using System;
namespace RBA_SDK
{
    internal class Pad : IDisposable
    {
        internal Pad(RBA_API.RBASDK sdk) { }
        internal ERROR_ID SetParam(PARAMETER_ID id, object value, bool add) => ERROR_ID.RBA_OK;
        internal ERROR_ID AddTag(int tag, byte[] value) => ERROR_ID.RBA_OK;
        internal ERROR_ID Process(MESSAGE_ID msg) => ERROR_ID.RBA_OK;
        internal string GetParam(PARAMETER_ID id, out ERROR_ID result) { result = ERROR_ID.RBA_OK; return ""; }
        internal int NextTagLength(MESSAGE_ID msg) => 0;
        internal int NextTag(MESSAGE_ID msg, out byte[] value) { value = null; return 0; }
        public void Dispose() { }
    }
}
