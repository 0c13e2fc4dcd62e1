using System.IO.Ports;
using SpotManager.Logging;
using SelraLin;
using SelraLin.Com;

namespace SelraLin.Serial
{
    /// <summary>
    /// VirtualReceiveEvent delegate
    /// </summary>
    /// <param name="sender">event sender</param>
    /// <param name="data">event data</param>
    public delegate void VirtualReceiveEvent( object sender, VirtualComReceiveEventArgs data );
}
