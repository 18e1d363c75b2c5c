namespace ObviRio
{
    /// <summary>
    /// The POS VPN client as a type of its own; PosVpnApi implements it. No caller goes through it.
    /// </summary>
    public interface IPosVpnApi
    {
    }
}
