/*
 * Keeps connection and RBA-version status as 0/1 integer flags that only same-assembly code can
 * change, plus a freely settable message.
 */
namespace IngenicoFenviLin
{
    public class ConnectionState
    {
        public int Connected { get; private set; } = 0;
        public int UnsupportedRBAVersion { get; private set; } = 0;
        public string UnsupportedRBAVersionMessage { get; set; } = null;

        internal void SetConnected(bool connected)
        {
            if (connected)
                Connected = 1;
            else
                Connected = 0;
        }

        /// <summary>
        /// Nothing here resets this flag, so once set it stays 1 for this object's lifetime.
        /// </summary>
        internal void SetUnsupportedRBAVersion()
        {
            UnsupportedRBAVersion = 1;
        }
    }
}
