namespace SelraLin.Services.Data
{
    /// <summary>
    /// A device found on the network by INetworkCom.Discover.
    /// </summary>
    public class NetworkDevice
    {
    }
}
