/*
 * Mirrors Decal's WorldFilter object stream into the TrackedObjects list and rebroadcasts it as
 * three events. Create, change and move notifications, and RescanAllObject, each wrap the
 * WorldObject in a new TrackedObject and hand it to ProcessObj, which raises ObjectCreated for an
 * object not in the list and ObjectChanged for one that is. Release notifications raise
 * ObjectReleased only for objects already in the list. The list is changed before each event
 * fires, so handlers see it already updated; the steps that touch it catch their own exceptions,
 * record them and echo the message to chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using IxroTro.Data;
using VirindiViewService.Controls;

namespace IxroTro.Trackers
{
    /// <summary>
    /// Enable callbacks to be notified when an object is created/updated/released
    /// </summary>
    public class ObjectTracker
    {
        private IRepository DB;

        public event Action<TrackedObject> ObjectCreated;
        public event Action<TrackedObject> ObjectChanged;
        public event Action<TrackedObject> ObjectReleased;

        /// <summary>
        /// Entries are replaced whole on update rather than edited, so a reference taken from this
        /// list can go stale after the next change or move event.
        /// </summary>
        public List<TrackedObject> TrackedObjects;

        public ObjectTracker(IRepository r)
        {
            try
            {
                TrackedObjects = new List<TrackedObject>();
                DB = r;
                CoreManager.Current.WorldFilter.CreateObject += WorldFilter_CreateObject;
                CoreManager.Current.WorldFilter.ChangeObject += WorldFilter_ChangeObject;
                // Moves go through the same path as changes, so every move of a tracked object
                // raises ObjectChanged.
                CoreManager.Current.WorldFilter.MoveObject += WorldFilter_MoveObject;
                CoreManager.Current.WorldFilter.ReleaseObject += WorldFilter_ReleaseObject;

            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        private void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
        {
            TrackedObject t = new TrackedObject(e.New);
            ProcessObj(t);
        }
        private void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e)
        {
            TrackedObject t = new TrackedObject(e.Changed);
            ProcessObj(t);
        }
        private void WorldFilter_MoveObject(object sender, MoveObjectEventArgs e)
        {
            TrackedObject t = new TrackedObject(e.Moved);
            ProcessObj(t);
        }
        private void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                TrackedObject t = new TrackedObject(e.Released);
                // A release for an object that was never added raises no event.
                if (TrackedObjects.Contains(t, new TrackedObjectComparer()))
                {
                    RemoveObject(t);
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        private void ProcessObj(TrackedObject t)
        {
            try
            {
                // Membership is decided by TrackedObjectComparer while UpdateTrackedObject matches
                // on ID, so the two tests need to agree for a known object to produce
                // ObjectChanged.
                if (TrackedObjects.Contains(t, new TrackedObjectComparer()))
                { UpdateTrackedObject(t); }
                else { AddTrackedObject(t); }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        private void AddTrackedObject(TrackedObject t)
        {
            try
            {
                TrackedObjects.Add(t);
                // Raised after the add, so subscribers already find the object in TrackedObjects.
                ObjectCreated(t);
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
        private void UpdateTrackedObject(TrackedObject t)
        {
            try
            {
                // The loop does not stop at the first match: every entry with this ID is replaced
                // and raises its own ObjectChanged.
                for (int i = 0; i < TrackedObjects.Count; i++)
                {
                    if (TrackedObjects[i].ID == t.ID)
                    {
                        // The stored entry becomes the new wrapper built from this event.
                        TrackedObjects[i] = t;
                        ObjectChanged(t);
                    }
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
        private void RemoveObject(TrackedObject t)
        {
            try
            {
                for (int i = 0; i < TrackedObjects.Count; i++)
                {
                    if (TrackedObjects[i].ID == t.ID)
                    {
                        TrackedObjects.RemoveAt(i);
                        // Subscribers receive the wrapper built from the release notification, not
                        // the entry that was stored.
                        ObjectReleased(t);
                    }
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        /// <summary>
        /// Feeds every object in the collection through ProcessObj, so objects already tracked
        /// raise ObjectChanged and the rest raise ObjectCreated; the list trackers then add rows
        /// only for IDs they do not show yet.
        /// </summary>
        internal void RescanAllObject(WorldObjectCollection worldObjectCollection)
        {
            try
            {
                foreach (WorldObject obj in worldObjectCollection)
                {
                    TrackedObject t = new TrackedObject(obj);
                    ProcessObj(t);
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
    }
}
