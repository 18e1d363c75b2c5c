namespace ObviRio
{
    /// <summary> Maps to the function in the client VPN ids web service </summary>
    [System.Diagnostics.DebuggerDisplay("username: {username}")]
    public class ClientCredentialsRequest
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
