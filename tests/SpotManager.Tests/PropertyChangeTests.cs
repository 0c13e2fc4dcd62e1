/*
 * Checks two notification bases. BaseNotifyPropertyChanged raises PropertyChanged at once through
 * SetField. Through SetFieldDelayed it stores the value at once but queues the name until
 * RaiseDelayedChanges. TrackingNotifyPropertyChange also records changes in static change and undo
 * lists, so Changes, ChangeCount and Undo span every tracked object; TrackingTests clears them on
 * construction and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SelraLin.DataModel.Helpers;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 13: property change notification, at once and delayed.
    /// </summary>
    public class NotifyPropertyChangedTests
    {
        /// <summary>
        /// Level notifies at once, while Colour and Speed only queue their names.
        /// </summary>
        private class Notifying : BaseNotifyPropertyChanged
        {
            private int level;
            private int colour;
            private int speed;

            public int Level { get => level; set => SetField(ref level, value); }
            public int Colour { get => colour; set => SetFieldDelayed(ref colour, value); }
            public int Speed { get => speed; set => SetFieldDelayed(ref speed, value); }
        }

        private readonly Notifying item = new Notifying();
        private readonly List<string> raised = new List<string>();

        public NotifyPropertyChangedTests()
        {
            // xUnit builds a fresh instance per test, so raised holds only that test's
            // notifications.
            item.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
        }

        [Fact]
        public void SetFieldRaisesOnceAndNotForAnEqualValue()
        {
            item.Level = 3;
            item.Level = 3;
            // PropertyChangedManual raises for any name, even one with no property behind it.
            item.PropertyChangedManual("Other");

            Assert.Equal(new[] { "Level", "Other" }, raised);
        }

        [Fact]
        public void DelayedChangesWaitAndAreRaisedOnceInFirstQueuedOrder()
        {
            item.Speed = 1;
            item.Colour = 2;
            item.Speed = 3;
            item.Speed = 3;
            // Colour is already queued, so queuing it by hand adds no second entry.
            item.PropertyChangeManualDelayed("Colour");

            Assert.Empty(raised);
            Assert.Equal(3, item.Speed);

            item.RaiseDelayedChanges();
            // The first call empties the queue, so the second raises nothing. Each name appears
            // once, in the order it was first queued.
            item.RaiseDelayedChanges();

            Assert.Equal(new[] { "Speed", "Colour" }, raised);
        }
    }

    /// <summary>
    /// Job 14: tracked changes and undo. The change and undo lists are static, so each test
    /// starts and ends with them empty.
    /// </summary>
    public class TrackingTests : IDisposable
    {
        private class Tracked : TrackingNotifyPropertyChange
        {
            private int level;
            private string name;

            public Tracked()
            {
            }

            public Tracked(bool dontTrackChanges) : base(dontTrackChanges)
            {
            }

            public int Level { get => level; set => SetField(ref level, value); }
            public string Name { get => name; set => SetField(ref name, value); }
        }

        private class OtherTracked : TrackingNotifyPropertyChange
        {
        }

        public TrackingTests()
        {
            TrackingNotifyPropertyChange.ClearChanges();
        }

        public void Dispose()
        {
            TrackingNotifyPropertyChange.ClearChanges();
        }

        [Fact]
        public void ChangeSetBackDropsItsEntryAndUndoRestoresTheValue()
        {
            var item = new Tracked();
            // Creating a tracked object is itself recorded, so the lists are cleared again before
            // the property changes.
            TrackingNotifyPropertyChange.ClearChanges();

            // Name is already null, so nothing is recorded.
            item.Name = null;
            Assert.False(TrackingNotifyPropertyChange.Changes);
            item.Level = 5;
            Assert.True(item.HasChanges());
            Assert.NotNull(TrackingNotifyPropertyChange.SessionID);
            // Setting Level back to its original 0 drops the entry instead of adding another.
            item.Level = 0;
            Assert.False(item.HasChanges());

            TrackingNotifyPropertyChange.ClearChanges();
            item.Level = 7;
            TrackingNotifyPropertyChange.Undo();

            Assert.Equal(0, item.Level);
            Assert.False(TrackingNotifyPropertyChange.Changes);
        }

        [Fact]
        public void UndoTakesBackTheNewestGroupOfChanges()
        {
            var item = new Tracked();
            item.Level = 1;
            // The pause puts Level = 1 in a group of its own. Level = 2 and Name = Hall follow
            // quickly and are undone together by the first Undo.
            Thread.Sleep(300);
            item.Level = 2;
            item.Name = "Hall";

            TrackingNotifyPropertyChange.Undo();
            Assert.Equal(1, item.Level);
            Assert.Null(item.Name);

            TrackingNotifyPropertyChange.Undo();
            Assert.Equal(0, item.Level);
        }

        [Fact]
        public void ChangesAreFoundPerTypeAndPerObject()
        {
            var item = new Tracked();
            var other = new OtherTracked();
            var untouched = new Tracked();
            // Creating each object records a change. Clearing OtherTracked's by type and
            // untouched's by object leaves only item's, hence a count of 1.
            TrackingNotifyPropertyChange.ClearChanges<OtherTracked>();
            untouched.ClearMyChanges();

            Assert.True(TrackingNotifyPropertyChange.ChangesPerType<Tracked>());
            Assert.False(TrackingNotifyPropertyChange.ChangesPerType<OtherTracked>());
            // With two type arguments, the check passes when either type has changes.
            Assert.True(TrackingNotifyPropertyChange.ChangesPerType<OtherTracked, Tracked>());
            Assert.True(TrackingNotifyPropertyChange.ChangesPerObject(item));
            Assert.False(TrackingNotifyPropertyChange.ChangesPerObject(other));
            Assert.False(untouched.HasChanges());
            // Looks only at changes from types other than Tracked, and there are none.
            Assert.False(TrackingNotifyPropertyChange.ChangesPerExcludedType<Tracked>());
            Assert.Equal(1, TrackingNotifyPropertyChange.ChangeCount());

            TrackingNotifyPropertyChange.ClearChanges<Tracked, OtherTracked>();
            Assert.False(TrackingNotifyPropertyChange.Changes);
        }

        [Fact]
        public void ForcedChangeCountsWithoutAnEntry()
        {
            var heard = new List<string>();
            System.ComponentModel.PropertyChangedEventHandler handler = (sender, e) => heard.Add(e.PropertyName);
            TrackingNotifyPropertyChange.GlobalPropertyChanged += handler;
            try
            {
                // ForcedChange makes Changes true with no entry behind it; ClearChanges resets it.
                TrackingNotifyPropertyChange.ForcedChange = true;
                Assert.True(TrackingNotifyPropertyChange.Changes);
                Assert.Equal(0, TrackingNotifyPropertyChange.ChangeCount());

                TrackingNotifyPropertyChange.ClearChanges();
                Assert.False(TrackingNotifyPropertyChange.Changes);
                // Setting and clearing together raise Changes three times on the global event,
                // then Undo once.
                Assert.Equal(new[] { "Changes", "Changes", "Changes", "Undo" }, heard);
            }
            finally
            {
                TrackingNotifyPropertyChange.GlobalPropertyChanged -= handler;
            }
        }

        [Fact]
        public void DisposeOfANewObjectLeavesNoChangeAndOfAnOldOneLeavesARemoval()
        {
            var created = new Tracked();
            Assert.True(TrackingNotifyPropertyChange.Changes);
            // Disposing a newly created object takes back its creation entry, leaving no change.
            created.Dispose();
            Assert.False(TrackingNotifyPropertyChange.Changes);

            // With its creation entry gone, the object counts as old, so a second Dispose records
            // a removal.
            created.Dispose();
            Assert.True(created.HasChanges());
        }

        [Fact]
        public void UntrackedObjectRaisesButRecordsNothing()
        {
            // Passing true turns tracking off for this object: it still notifies but records
            // nothing, so Undo has nothing to restore.
            var item = new Tracked(true);
            var raised = new List<string>();
            item.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            item.Level = 3;
            item.Dispose();
            TrackingNotifyPropertyChange.Undo();

            Assert.Equal(new[] { "Level" }, raised);
            Assert.Equal(3, item.Level);
            Assert.False(TrackingNotifyPropertyChange.Changes);
        }
    }
}
