using System;

namespace SelraLin.DataModel.Helpers
{
    /// <summary>
    /// An action that writes a property back to its old value, with the time of the change.
    /// </summary>
    public class UndoAction
    {
        /// <summary>
        /// When the change was made; Undo takes back the changes within 100 ms of the newest.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Writes the old value back.
        /// </summary>
        public Action Action { get; set; }
    }
}
