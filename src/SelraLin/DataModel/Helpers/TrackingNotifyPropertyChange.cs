/*
 * Tracks unsaved edits and undo steps for every derived object through static lists shared by all
 * instances. SetField records, per object and property, the first old value and the latest new
 * value. It also queues a reflection-based undo action and announces "Changes" and "Undo" through
 * the static GlobalPropertyChanged event. Creation and disposal are recorded as entries with no
 * property name, and a creation followed by disposal cancels out. ClearChanges resets the list,
 * the undo history, the forced flag and the session id together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SelraLin.DataModel.Helpers
{
    public class TrackingNotifyPropertyChange : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Holds one entry per tracked object and property name, plus creation and deletion
        /// entries; Changes is true while it holds any entry.
        /// </summary>
        static List<PropertyChange> _propertyChanges = new List<PropertyChange>();
        static List<UndoAction> _undoActions = new List<UndoAction>();
        /// <summary>
        /// Set to a new Guid when the first change is recorded and reset to null by ClearChanges,
        /// so it identifies one editing session between clears.
        /// </summary>
        public static Guid? SessionID = null;
        public static bool GlobalTrackChanges = true;
        /// <summary>
        /// True while an undo action runs, so the property write it performs does not queue another
        /// undo action.
        /// </summary>
        static bool _undoExecuting = false;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static event PropertyChangedEventHandler GlobalPropertyChanged = delegate { };

        public TrackingNotifyPropertyChange()
        {
            // Records the creation itself, with this as NewValue and no property name, so a new
            // object counts as an unsaved change.
            if (GlobalTrackChanges)
                _propertyChanges.Add(new PropertyChange() { Class = this, InitialValue = null, NewValue = this, PropertyName = null });
        }

        bool _dontTrackChanges;
        /// <summary>
        /// This overload records no creation entry, and a true flag also makes SetField and Dispose
        /// leave the shared lists untouched.
        /// </summary>
        public TrackingNotifyPropertyChange(bool dontTrackChanges)
        {
            _dontTrackChanges = dontTrackChanges;
        }

        bool reportChange;
        public virtual void Dispose()
        {
            if (_dontTrackChanges) return;

            // Snapshot of the global Changes flag, compared after the list is updated so "Changes"
            // is raised only when the flag actually flips.
            reportChange = Changes;

            var removedChanges = false;
            foreach (var d in _propertyChanges.Where(w => w.Class == this).ToList())
            {
                _propertyChanges.Remove(d);
                removedChanges = true;
            }

            // With no entries of its own, the disposal is recorded as a deletion entry with this
            // as InitialValue; if it had any, including a creation entry, they are removed and
            // nothing is recorded.
            if (!removedChanges)
                _propertyChanges.Add(new PropertyChange() { Class = this, InitialValue = this, NewValue = null, PropertyName = null });

            if (reportChange != Changes)
                OnGlobalPropertyChanged("Changes");
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Compared from both sides so Equals is never called on a null reference; two nulls
            // are equal.
            if ((field == null && value == null) || (field != null && field.Equals(value)) || (value != null && value.Equals(field))) return false;

            if (!_dontTrackChanges)
                if (GlobalTrackChanges)
                {
                    // Entries are added only when none exists, so there is at most one per object
                    // and property, and its InitialValue stays the value before the first edit.
                    var tempPropChange = _propertyChanges.FirstOrDefault(p => p.Class == this && p.PropertyName == propertyName);

                    if (tempPropChange != null)
                    {
                        // When CompareField matches the new value the entry is dropped; otherwise
                        // only its NewValue is replaced.
                        if (tempPropChange.CompareField<T>(value)) _propertyChanges.Remove(tempPropChange); else tempPropChange.NewValue = value;
                    }
                    else
                    {
                        _propertyChanges.Add(new PropertyChange() { Class = this, InitialValue = field, NewValue = value, PropertyName = propertyName });
                    }

                    if (SessionID == null) if (_propertyChanges?.Count > 0) SessionID = Guid.NewGuid();


                    if (!_undoExecuting)
                    {
                        // Copy of the old value for the undo closure, since a ref parameter cannot
                        // be captured by a lambda.
                        var fieldHold = field;

                        _undoActions.Add(new UndoAction()
                        {
                            Time = DateTime.Now,
                            Action = new Action(() =>
                            {
                                _undoExecuting = true; // we don't want the undo to be able to undo
                                // Writes back through the public property named propertyName, so
                                // SetField runs again and updates tracking; the property must
                                // exist with a setter.
                                GetType().GetProperty(propertyName).SetValue(this, fieldHold, null);
                                _undoExecuting = false;
                            })
                        });

                        OnGlobalPropertyChanged("Undo");
                    }

                    // Both global events are raised before field is assigned, so their handlers
                    // still read the old value.
                    OnGlobalPropertyChanged("Changes");
                }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected bool SetFieldRaw<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if ((field == null && value == null) || (field != null && field.Equals(value)) || (value != null && value.Equals(field))) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void PropertyChangedManual(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        #region Track Changes
        public static bool Changes { get { return _forcedChange || _propertyChanges.Count > 0; } }

        public static bool ChangesPerType<T>()
        {
            return _propertyChanges.Where(w => w.Class is T).Count() > 0;
        }

        public static bool ChangesPerType<T, U>()
        {
            return _propertyChanges.Where(w => w.Class is T || w.Class is U).Count() > 0;
        }

        public static bool ChangesPerObject(Object checkObject)
        {
            return _propertyChanges.Where(w => w.Class == checkObject).Count() > 0;
        }

        public bool HasChanges()
        {
            return _propertyChanges.Where(w => w.Class == this).Count() > 0;
        }

        public void ClearMyChanges()
        {
            foreach (var d in _propertyChanges.Where(w => w.Class == this).ToList())
                _propertyChanges.Remove(d);
        }

        public static void ClearChanges<T>()
        {
            foreach (var d in _propertyChanges.Where(w => w.Class is T).ToList())
                _propertyChanges.Remove(d);
        }

        public static void ClearChanges<T, U>()
        {
            foreach (var d in _propertyChanges.Where(w => w.Class is T || w.Class is U).ToList())
                _propertyChanges.Remove(d);
        }

        public static bool ChangesPerExcludedType<T>()
        {
            return _propertyChanges.Where(w => !(w.Class is T)).Count() > 0;
        }

        public static bool ChangesPerExcludedType<T, U>()
        {
            return _propertyChanges.Where(w => !(w.Class is T) && !(w.Class is U)).Count() > 0;
        }

        static bool _forcedChange = false;
        public static bool ForcedChange
        {
            get { return _forcedChange; }
            set
            {
                _forcedChange = value;
                OnGlobalPropertyChanged("Changes");
            }
        }

        public static void ClearChanges()
        {
            _propertyChanges.Clear();
            _undoActions.Clear();
            // The ForcedChange setter raises "Changes" too, so ClearChanges announces it twice.
            ForcedChange = false;
            SessionID = null;
            OnGlobalPropertyChanged("Changes");
            OnGlobalPropertyChanged("Undo");
        }

        public static int ChangeCount()
        {
            return _propertyChanges.Count;
        }


        static void OnGlobalPropertyChanged(string propertyName)
        {
            // Sender is the class Type rather than an instance, because the notifications describe
            // the shared lists.
            GlobalPropertyChanged(
                typeof(TrackingNotifyPropertyChange),
                new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Undo
        public static void Undo()
        {
            if (_undoActions?.Count > 0)
            {
                // Time of the most recently added action; every action within 100 ms of it is
                // undone as one step. For actions at 0, 950 and 1000 ms, the ones at 1000 and 950
                // are undone and the loop returns at 0, leaving that one for the next Undo.
                var first = _undoActions.Last().Time;


                foreach (var d in _undoActions.OrderByDescending(o => o.Time).ToList())
                {

                    if (((first - d.Time).TotalMilliseconds) > 100) return;

                    d.Action.Invoke();
                    _undoActions.Remove(d);
                    // "Undo" is raised only when the history becomes empty, not after each undone
                    // step.
                    if (_undoActions.Count == 0) OnGlobalPropertyChanged("Undo");
                }
            }
        }

        public static void ClearUndo()
        {
            _undoActions.Clear();
            OnGlobalPropertyChanged("Undo");
        }
        #endregion
    }
}
