/*
 * Keeps a HUD list of other players in sync with the ObjectTracker's events, leaving out the
 * character itself. Create and change events both call Tracker_Update, which adds a row for a
 * player ID not yet listed and removes the row of anything that is not another player; release
 * events go to Tracker_Delete. The object ID sits as hidden text in column 3 and is the key for
 * lookup, removal and click selection.
 */
using System;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using IxroTro.Data;

using VirindiViewService;
using VirindiViewService.Controls;
using System.Drawing;

namespace IxroTro.Trackers
{
    class PlayerTracker
    {
        private ObjectTracker Tracker;
        private HudList PlayerList;
        private IRepository DB;

        public PlayerTracker(ObjectTracker Tracker, HudList list, IRepository r)
        {
            try {
                this.Tracker = Tracker;
                PlayerList = list;
                DB = r;

                this.Tracker.ObjectChanged += Tracker_Update;
                this.Tracker.ObjectCreated += Tracker_Update;
                this.Tracker.ObjectReleased += Tracker_Delete;
                PlayerList.Click += PlayerList_Click;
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
                // IsSelf keeps the character's own object out; it shares the Player class with
                // everyone else.
                if (obj.ObjClass == ObjectClass.Player && !obj.IsSelf)
                {
                Boolean found = false;
                for (int i = 0; i < PlayerList.RowCount; i++)
                {
                    HudList.HudListRowAccessor curPlayer = PlayerList[i];
                    // Matching compares the hidden ID text against obj.ID.ToString().
                    if (((HudStaticText)curPlayer[3]).Text.Equals(obj.ID.ToString()))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    String loc;
                    // Example: Y = -0.04 and X = 7.0 give "0.0S, 7.0E", since the sign test runs
                    // before N1 rounding.
                    if (obj.Y >= 0) { loc = string.Format("{0:N1}", obj.Y) + "N, "; }
                    else { loc = string.Format("{0:N1}", obj.Y * -1) + "S, "; }
                    if (obj.X >= 0) { loc = loc + string.Format("{0:N1}", obj.X) + "E"; }
                    else { loc = loc + string.Format("{0:N1}", obj.X * -1) + "W"; }
                    // Existing rows are left as added, so their location reflects the first time
                    // the player was seen.
                    HudList.HudListRowAccessor curPlayer = PlayerList.AddRow();
                    ((HudPictureBox)curPlayer[0]).Image = obj.Icon;
                    ((HudStaticText)curPlayer[1]).Text = obj.Name;
                    ((HudStaticText)curPlayer[2]).Text = loc;
                    ((HudStaticText)curPlayer[3]).Text = obj.ID.ToString();
                    ((HudStaticText)curPlayer[3]).Visible = false;
                }
                }
                else
                {
                    // Runs for self and for every non-player object; if no row holds this ID
                    // nothing is removed.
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
                for (int i = 0; i < PlayerList.RowCount; i++)
                {
                    HudList.HudListRowAccessor curPlayer = PlayerList[i];
                    if (((HudStaticText)curPlayer[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // At most one row exists per ID, so the first match is the only one and
                        // breaking keeps the index valid after removal.
                        PlayerList.RemoveRow(i);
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

        private void PlayerList_Click(object sender, int row, int col)
        {
            try
            {
                // The hidden ID is parsed back to an int for SelectItem; failures are caught,
                // recorded and shown in chat.
                int id = Int32.Parse(((HudStaticText)PlayerList[row][3]).Text);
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
