using SpotManager.Com;

namespace SelraLin.Com
{
    /// <summary>
    /// The data of a virtual port's receive event: ComReceiveEventArgs under another name.
    /// </summary>
    public class VirtualComReceiveEventArgs : ComReceiveEventArgs
    {
        /// <summary>
        /// Text received, as for ComReceiveEventArgs.
        /// </summary>
        public VirtualComReceiveEventArgs( string text ) : base( text )
        {
        }
    }
}
