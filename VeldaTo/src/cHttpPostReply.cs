namespace VeldaTo
{
    /// <summary>
    /// What cUtilities.HttpPost sent and got back: the raw bodies and the reply's result fields.
    /// </summary>
    public class cHttpPostReply
    {
        public string senddata;
        public string recvdata;
        public string response;
        public string responsecode;
        public string description;
        public string responseurl;

        public void Clear()
        {
            senddata = "";
            recvdata = "";
            response = "";
            responsecode = "";
            description = "";
            responseurl = "";
        }
    }

    /// <summary>
    /// What cUtilities.HttpPostText got back: the body unparsed in datablock, a numeric code.
    /// </summary>
    public class cHttpPostReplyText
    {
        public string senddata;
        public string recvdata;
        public string response;
        public int responsecode;
        public string description;
        public string responseurl;
        public string datablock;

        public void Clear()
        {
            senddata = "";
            recvdata = "";
            response = "";
            responsecode = 0;
            description = "";
            responseurl = "";
            datablock = "";
        }
    }
}
