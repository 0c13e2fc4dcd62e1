/*
 * Provides property-change notification along two paths. SetField updates a backing field and
 * raises PropertyChanged at once. SetFieldDelayed and PropertyChangeManualDelayed only queue the
 * property name under a lock, and RaiseDelayedChanges later raises one notification per distinct
 * queued name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelraLin.DataModel.Helpers
{
    public class BaseNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false without notifying when the default equality comparer sees no change,
            // so callers can use the result to skip dependent work.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void PropertyChangedManual(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        // Delayed property changing is thread safe and does not use the binding framework.
        private readonly object delayLock = new object();

        /// <summary>
        /// Names waiting to be announced, kept without duplicates in first-change order; only read
        /// or changed while delayLock is held.
        /// </summary>
        private List<string> DelayedProperties = new List<string>();

        protected bool SetFieldDelayed<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;

            lock (delayLock)
            {
                if (!DelayedProperties.Contains(propertyName))
                    DelayedProperties.Add(propertyName);
            }

            return true;
        }

        public void PropertyChangeManualDelayed(string propertyName)
        {
            lock (delayLock)
            {
                if (!DelayedProperties.Contains(propertyName))
                    DelayedProperties.Add(propertyName);
            }
        }

        public void RaiseDelayedChanges()
        {
            lock (delayLock)
            {
                // Handlers are invoked on the calling thread while delayLock is held, and the
                // queue is emptied only after every name has been raised.
                if (DelayedProperties.Count > 0)
                {
                    foreach (string propertyName in DelayedProperties)
                        OnPropertyChanged(propertyName);
                    DelayedProperties.Clear();
                }
            }
        }
    }
}
