using SelraLin.Properties;
using System;
using System.Drawing;

namespace SpotManager.Logging
{
    /// <summary>
    /// Class LoggingEntry: This class holds all information of an log
    /// </summary>
    public class LoggingEntry
    {
        //Parameters: Logging infomation
        public LoggingTypes LoggingType { get; set; } //The type of log message
        public DateTime LoggingTime { get; set; } //The time of the log
        public string LoggingMessage { get; set; } //The log message
        public Image Image { get; set; } // Image of this message

        /// <summary>
        /// LoggingEntry: Construct
        /// </summary>
        /// <param name="loggingType">Parameter: Type of logging message</param>
        /// <param name="message">Parameter: Text of the logging message</param>
        public LoggingEntry(LoggingTypes loggingType, string message)
        {
            //Set the parameters
            LoggingType = loggingType;
            // Time is taken when the entry is created, not when it is written.
            LoggingTime = DateTime.Now;
            LoggingMessage = message;
            
            // Any type other than Info, Warning or Trace gets the error icon.
            if (LoggingType==LoggingTypes.Info)
                Image = Resources.information;
            else if (LoggingType == LoggingTypes.Warning)
                Image = Resources.sign_warning;
            else if (LoggingType == LoggingTypes.Trace)
                Image = Resources.step;
            else
                Image = Resources.error;
        }

        public override string ToString()
        {
            // This is the line written to the log file; the time uses the current culture.
            return String.Format("{0} {1} {2}", LoggingTime.ToString(), LoggingType, LoggingMessage);
        }
                    
    }
}
