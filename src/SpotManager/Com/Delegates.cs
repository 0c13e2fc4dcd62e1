using SelraLin.Com;

namespace SpotManager.Com 
{
    /// <summary>
    /// ReceiveEvent delegate
    /// </summary>
    /// <param name="sender">event sender</param>
    /// <param name="data">event data</param>
    public delegate void ReceiveEvent( object sender, ComReceiveEventArgs data );
}
