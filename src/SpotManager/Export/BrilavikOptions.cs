using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using SpotManager.Logging;


namespace SpotManager.Export
{
    /// <summary>
    /// BrilavikOptions static class
    /// </summary>
    public static class BrilavikOptions
    {
        /// <summary>
        /// Options file name
        /// </summary>
        private const string FileName = "BrilavikOptions.xml";

        /// <summary>
        /// root
        /// </summary>
        private static BrilavikOption brilavikOption = null;

        /// <summary>
        /// User types
        /// </summary>
        public const string UserTypeBasic = "Basic";
        public const string UserTypeAdvanced = "Advanced";
        public const string UserTypeAdministrator = "Administrator";

        /// <summary>
        /// Constructor
        /// </summary>
        static BrilavikOptions()
        {

            // Runs once, on first use of the class. Any failure is logged and swallowed, which
            // leaves brilavikOption null so every property below returns its default.
            try
            {
                Log.Instance.LogInfo( "Read options: BrilavikOptions.xml" );

                // The bare file name is resolved against the current working directory, which can
                // differ from the Application.StartupPath written to the log below.
                if ( File.Exists( FileName ) )
                {
                    string xml = File.ReadAllText( FileName );

                    // An empty file leaves brilavikOption null, so the defaults apply.
                    if ( !String.IsNullOrEmpty( xml ) )
                    {
                        XmlSerializer serializer = new XmlSerializer( typeof( BrilavikOption ) );
                        using ( StringReader stringReader = new StringReader( xml ) )
                        {
                            brilavikOption = serializer.Deserialize( stringReader ) as BrilavikOption;
                        }
                    }

                    Log.Instance.LogInfo( "Options successfully imported: BrilavikOptions.xml" );
                }
                else
                {
                    Log.Instance.LogInfo( "No options found: BrilavikOptions.xml ... " + Application.StartupPath );
                }
            }
            catch ( Exception ex )
            {
                Log.Instance.LogError( "Fail read options file: " + ex.Message );
            }
        }

        /// <summary>
        /// Signature property
        /// </summary>
        public static bool Signature
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.Signature;
                }

                return false;
            }
        }

        /// <summary>
        /// Unlike the other switches, this one defaults to true when no options were loaded, so
        /// network writes stay allowed without the file.
        /// </summary>
        public static bool NetworkWrite
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.NetworkWrite;
                }

                return true;
            }
        }

        /// <summary>
        /// Monitor COM property
        /// </summary>
        public static bool MonitorCom
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.MonitorCom;
                }

                return false;
            }
        }

        /// <summary>
        /// Com Tx to File property
        /// true - tx logging to file
        /// </summary>
        public static bool ComTxToFile
        {
            get
            {
                if ( brilavikOption != null )
                {
                    // Needs both the stored switch and the runtime ComTxToFileEnable flag. ComTx
                    // below reads the same stored ComTxToFile value without that gate.
                    return brilavikOption.ComTxToFile && ComTxToFileEnable;
                }

                return false;
            }
        }

        /// <summary>
        /// Com Tx  property
        /// flag to indicate whether to store TX data in internal BBox
        /// </summary>
        public static bool ComTx
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.ComTxToFile;
                }

                return false;
            }
        }

        /// <summary>
        /// True - allow logging com Tx data to file
        /// </summary>
        public static bool ComTxToFileEnable
        {
            // Set at runtime and never read from the options file. It starts false, so ComTxToFile
            // stays false until code turns it on.
            get;
            set;
        } = false;

        /// <summary>
        /// Broadcast firmware
        /// true - broadcast all device firmware versions
        /// </summary>
        public static bool BroadcastFirmware
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.BroadcastFirmware;
                }

                return false;
            }
        }

        /// <summary>
        /// BroadcastTypes
        /// true - broadcast all device types
        /// </summary>
        public static bool BroadcastTypes
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.BroadcastTypes;
                }

                return false;
            }
        }

        /// <summary>
        /// Network support property
        /// </summary>
        public static bool NetworkSupport
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.NetworkSupport;
                }

                return false;
            }
        }

        /// <summary>
        /// User type property
        /// </summary>
        public static string UserType
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.UserType;
                }

                // Without loaded options the user is treated as Basic.
                return UserTypeBasic;
            }
        }

        /// <summary>
        /// Trace Log property
        /// </summary>
        public static bool TraceLog
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.TraceLog;
                }

                return false;
            }
        }

        /// <summary>
        /// Show hidden property
        /// </summary>
        public static bool ShowHidden
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.ShowHidden;
                }

                return false;
            }
        }

        /// <summary>
        /// Serial Write property
        /// </summary>
        public static int SerialWrite
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.SerialWrite;
                }

                // Zero when no options were loaded.
                return 0;
            }
        }

        public static bool EmitterUpdate
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.EmitterUpdate;
                }

                return false;
            }
        }
        public static bool AutoLoginDefault
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.AutoLoginDefault;
                }

                return false;
            }
        }
        /// <summary>
        /// Null when no options were loaded, so callers have to handle a missing password.
        /// </summary>
        public static string AutoLoginPassword
        {
            get
            {
                if ( brilavikOption != null )
                {
                    return brilavikOption.AutoLoginPassword;
                }

                return null;
            }
        }
    }
}
