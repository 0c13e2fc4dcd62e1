using System.Collections.Generic;
using System.Threading.Tasks;
using SelraLin.Services.Data;


namespace SelraLin.Services.Interface
{
    /// <summary>
    /// Network COM interface
    /// </summary>
    public interface INetworkCom
    {
        /// <summary>
        /// Open network comm port
        /// </summary>
        void Open();

        /// <summary>
        /// Close network comm port
        /// </summary>
        void Close();

        /// <summary>
        /// Network discover
        /// </summary>
        /// <param name="networkDevices">enter null for discover, pass network devices for additional updates</param>
        /// <param name="updateOnly">true - do not perform full network discover</param>
        /// <param name="timeout">milliseconds to wait for responses in this brorcast</param>
        /// <returns>network devices, iteractive</returns>
        Task<List<NetworkDevice>> Discover( List<NetworkDevice> networkDevices = null, bool updateOnly = false, int timeout = 4000 );

        /// <summary>
        /// Set default network settings
        /// </summary>
        /// <param name="devices">Network devices to reset</param>
        /// <param name="update">True - reset all settings on FW update complete</param>
        /// <returns>true if success. fail if timeout</returns>
        Task<bool> SetDefaultSettings( List<NetworkDevice> devices, bool update = false );
    }
}
