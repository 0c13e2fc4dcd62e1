using System.Threading.Tasks;

namespace SpotManager.Com
{
    /// <summary>
    /// Common contract for serial and network ports; IsNetworkCom tells them apart. There is no
    /// read method: incoming data is delivered only through the Receive event. Open and Write
    /// report failure through their bool result. The error counters are settable, so they can be
    /// reset.
    /// </summary>
    public interface ICom
    {
        /// <summary>
        /// Open
        /// </summary>
        Task<bool> Open();

        /// <summary>
        /// IsOpen
        /// </summary>
        /// <returns>true - is open</returns>
        bool IsOpen();

        /// <summary>
        /// Close
        /// </summary>
        Task Close();

        /// <summary>
        /// Write string
        /// </summary>
        /// <param name="text">string</param>
        /// <returns>true on success</returns>
        Task<bool> Write( string text );

        /// <summary>
        /// Write bytes
        /// </summary>
        /// <param name="bfr">bytes</param>
        /// <param name="length">number of bytes to write</param>
        /// <returns>true on success</returns>
        Task<bool> Write( byte[] bfr, int length );

        /// <summary>
        /// Baud rate
        /// </summary>
        int BaudRate { get; set; }

        /// <summary>
        /// Port Name
        /// </summary>
        string PortName { get; set; }

        /// <summary>
        /// Framing errors
        /// </summary>
        int FramingErrors { get; set; }

        /// <summary>
        /// Other errors
        /// </summary>
        int OtherErrors { get; set; }

        /// <summary>
        /// Tag on the COM for user
        /// </summary>
        object Tag { get; set; }
        
        /// <summary>
        /// Owner of this com
        /// </summary>
        object Owner { get; set; }

        /// <summary>
        /// True - Com connection based on a network connection
        /// </summary>
        bool IsNetworkCom { get; }

        /// <summary>
        /// Receive event
        /// </summary>
        event ReceiveEvent Receive;
    }
}
