/*
 * Holds one received message as text, raw bytes and an optional sender endpoint. The first two
 * constructors derive the missing form from the given one, and the third stores both as given.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Text;
using SelraLin.Com;
using SpotManager.Logging;


namespace SpotManager.Com
{
    public class ComReceiveEventArgs
    {
        IPEndPoint ipEndPoint = null;
        string text = null;
        byte[] buffer = null;

        public IPEndPoint IPEndPoint
        {
            get
            {
                return ipEndPoint;
            }
        }
        public string Text
        {
            get
            {
                return text;
            }
        }
        public byte[] Buffer
        {
            get
            {
                return buffer;
            }
        }

        public ComReceiveEventArgs( string text )
        {
            this.text = text;
            buffer = Encoding.ASCII.GetBytes( text );
        }

        /// <summary>
        /// Buffer and endpoint are stored before decoding. If decoding throws, for example on a
        /// null buffer, the error is logged and Text stays null.
        /// </summary>
        public ComReceiveEventArgs( byte[] buffer, IPEndPoint ipEndPoint = null )
        {
            try
            {
                this.buffer = buffer;
                this.ipEndPoint = ipEndPoint;
                text = Encoding.Default.GetString( buffer );
            } catch ( Exception ex )
            {
                Log.Instance.LogError( "Com err: " + ex.Message );
            }
        }

        /// <summary>
        /// Nothing is converted here, so Text and Buffer may disagree.
        /// </summary>
        public ComReceiveEventArgs( string text, byte[] buffer )
        {
            this.text = text;
            this.buffer = buffer;
        }
    }
}
