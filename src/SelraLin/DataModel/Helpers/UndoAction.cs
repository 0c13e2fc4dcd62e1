using System;

namespace SelraLin.DataModel.Helpers
{
    /// <summary>
    /// An action that writes a property back to its old value, with the time of the change.
    /// </summary>
    public class UndoAction
    {
        public DateTime Time { get; set; }
        public Action Action { get; set; }
    }
}
