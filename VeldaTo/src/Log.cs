/*
 * Delegate types passed between components: logging, queue and request callbacks, messages, and a
 * transaction-in-process query.
 */
namespace VeldaTo {
    public delegate void delLog(string msg, bool clear = false);
    public delegate void delOnQueue();
    public delegate void delOnRequest(string filename, cXMLLogon logon, cXMLRequest request);
    public delegate void delShowMessage(string message);
    public delegate bool delPOSTransactionInProcess();
}
