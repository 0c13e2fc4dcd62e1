namespace SelraLin.BrilavikLink
{
    /// <summary>
    /// The sequence number shared by every Link request and DMX frame.
    /// </summary>
    public static class BrilavikLinkSequence
    {
        /// <summary>
        /// The number the next frame takes. It starts at 1, like the frames' own defaults, and
        /// wraps to 0 after 255.
        /// </summary>
        public static byte Counter { get; set; } = 1;
    }
}
