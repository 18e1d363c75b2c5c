namespace LanbeNix
{
    /// <summary>
    /// What HTTPLib.HttpPost sent and got back: the raw bodies and the reply's result fields.
    /// </summary>
    public class HttpPostReply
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
}
