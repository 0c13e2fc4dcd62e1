namespace SpotManager.Logging
{
    /// <summary>
    /// LoggingTypes enum
    /// </summary>
    public enum LoggingTypes
    {
        /// <summary>
        /// Error level logging
        /// </summary>
        Error = 0,

        /// <summary>
        /// Warning level logging
        /// </summary>
        Warning = 1,

        /// <summary>
        /// Info level logging
        /// </summary>
        Info = 2,

        /// <summary>
        /// Trace level logging
        /// </summary>
        Trace = 3,
    }
}
