/*
 * Keeps a HUD list of corpses in step with the ObjectTracker's events, with one row per object ID.
 * Created and changed objects both go through Tracker_Update, which adds a row for a corpse not
 * yet listed and drops the row of anything that is not a corpse; released objects go through
 * Tracker_Delete. Each row holds icon, name and compass location in columns 0 to 2, with the
 * object ID as hidden text in column 3, the only key used for lookup. Clicking a row selects that
 * ID in the game client.
 */
using System;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using IxroTro.Data;

using VirindiViewService.Controls;
using System.Drawing;

namespace IxroTro.Trackers
{
    class CorpseTracker
    {
        private ObjectTracker Tracker;
        /// <summary>
        /// The list's row layout must give a picture box in column 0 and static text in columns 1
        /// to 3, or the casts in every handler throw.
        /// </summary>
        private HudList CorpseList;
        private IRepository DB;

        public CorpseTracker(ObjectTracker Tracker, HudList list, IRepository r)
        {
            try
            {
                this.Tracker = Tracker;
                CorpseList = list;
                DB = r;

                // Created and changed share one handler, so an object that turns into a corpse on
                // a later change event still gets its row then.
                this.Tracker.ObjectChanged += Tracker_Update;
                this.Tracker.ObjectCreated += Tracker_Update;
                this.Tracker.ObjectReleased += Tracker_Delete;
                CorpseList.Click += CorpseList_Click;
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        private void Tracker_Update(TrackedObject obj)
        {
            try
            {
                if (obj.ObjClass == ObjectClass.Corpse)
                {
                    Boolean found = false;
                    HudList.HudListRowAccessor curCorpse = null;
                    for (int i = 0; i < CorpseList.RowCount; i++)
                    {
                        curCorpse = CorpseList[i];
                        // The match is on text, so the ID must be written into column 3 with the
                        // same ToString form used here.
                        if (((HudStaticText)curCorpse[3]).Text.Equals(obj.ID.ToString()))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        String loc;
                        // Negative coordinates are flipped and the letter carries the sign, e.g. Y
                        // = -12.34 and X = 45.67 give "12.3S, 45.7E" with one decimal from the N1
                        // format.
                        if (obj.Y >= 0) { loc = string.Format("{0:N1}", obj.Y) + "N, "; }
                        else { loc = string.Format("{0:N1}", obj.Y * -1) + "S, "; }
                        if (obj.X >= 0) { loc = loc + string.Format("{0:N1}", obj.X) + "E"; }
                        else { loc = loc + string.Format("{0:N1}", obj.X * -1) + "W"; }
                        // Only new rows are filled in; a row that already exists keeps the name
                        // and location it had when first added.
                        curCorpse = CorpseList.AddRow();
                        ((HudPictureBox)curCorpse[0]).Image = obj.Icon;
                        ((HudStaticText)curCorpse[1]).Text = obj.Name;
                        ((HudStaticText)curCorpse[2]).Text = loc;
                        ((HudStaticText)curCorpse[3]).Text = obj.ID.ToString();
                        ((HudStaticText)curCorpse[3]).Visible = false;
                    }
                }
                else
                {
                    // Any non-corpse event removes a row with this ID, so an object that stops
                    // being a corpse leaves the list; for objects never listed the scan just finds
                    // nothing.
                    Tracker_Delete(obj);
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
        private void Tracker_Delete(TrackedObject obj)
        {
            try
            {
                for (int i = 0; i < CorpseList.RowCount; i++)
                {
                    HudList.HudListRowAccessor curCorpse = CorpseList[i];
                    if (((HudStaticText)curCorpse[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // Stopping after the first match is enough because Tracker_Update never
                        // adds a second row for an ID, and it also avoids indexing past a removed
                        // row.
                        CorpseList.RemoveRow(i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        private void CorpseList_Click(object sender, int row, int col)
        {
            try
            {
                // Reads the hidden ID back as an int; a bad row index or non-numeric text throws,
                // and the catch records it and prints the message to chat.
                int id = Int32.Parse(((HudStaticText)CorpseList[row][3]).Text);
                CoreManager.Current.Actions.SelectItem(id);
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

    }
}
