using System.Drawing;

namespace SelraLin.Properties
{
    /// <summary>
    /// The images the log entries show. Their art is not in the sources, so each is a blank
    /// 16 x 16 placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Image information { get; } = new Bitmap(16, 16);

        internal static Image sign_warning { get; } = new Bitmap(16, 16);

        internal static Image step { get; } = new Bitmap(16, 16);

        internal static Image error { get; } = new Bitmap(16, 16);
    }
}
