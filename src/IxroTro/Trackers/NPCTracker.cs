/*
 * Maintains a HUD list of NPCs from the ObjectTracker's create, change and release events.
 * Tracker_Update serves both create and change: it adds a row for an NPC whose ID has none yet and
 * removes the row of any object whose class is not Npc, while Tracker_Delete handles releases.
 * Rows keep icon, name and location in columns 0 to 2 and the object ID as hidden text in column
 * 3, which lookup, removal and click selection all rely on.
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
    class NPCTracker
    {
        private ObjectTracker Tracker;
        private HudList NPCList;
        private IRepository DB;

        public NPCTracker(ObjectTracker Tracker, HudList list, IRepository r)
        {
            try{
                this.Tracker = Tracker;
                NPCList = list;
                DB = r;

                this.Tracker.ObjectChanged += Tracker_Update;
                this.Tracker.ObjectCreated += Tracker_Update;
                this.Tracker.ObjectReleased += Tracker_Delete;
                NPCList.Click += NPCList_Click;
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
                // Only the object's class decides membership; there is no pet or self filter here.
                if (obj.ObjClass == ObjectClass.Npc)
                {
                    Boolean found = false;
                    HudList.HudListRowAccessor curNPC = null;
                    for (int i = 0; i < NPCList.RowCount; i++)
                    {
                        curNPC = NPCList[i];
                        // The hidden ID text must match obj.ID.ToString() exactly for an NPC to
                        // count as already listed.
                        if (((HudStaticText)curNPC[3]).Text.Equals(obj.ID.ToString()))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        String loc;
                        // Worked case: Y = 0 counts as north, so Y = 0 and X = -5.26 give "0.0N,
                        // 5.3W".
                        if (obj.Y >= 0) { loc = string.Format("{0:N1}", obj.Y) + "N, "; }
                        else { loc = string.Format("{0:N1}", obj.Y * -1) + "S, "; }
                        if (obj.X >= 0) { loc = loc + string.Format("{0:N1}", obj.X) + "E"; }
                        else { loc = loc + string.Format("{0:N1}", obj.X * -1) + "W"; }
                        // Columns 0 to 3 are filled on the new row only; an NPC already shown
                        // keeps its first name and location.
                        curNPC = NPCList.AddRow();
                        ((HudPictureBox)curNPC[0]).Image = obj.Icon;
                        ((HudStaticText)curNPC[1]).Text = obj.Name;
                        ((HudStaticText)curNPC[2]).Text = loc;
                        ((HudStaticText)curNPC[3]).Text = obj.ID.ToString();
                        ((HudStaticText)curNPC[3]).Visible = false;
                    }
                }
                else
                {
                    // A non-NPC event removes any row with this ID, so an object whose class
                    // changes away from Npc disappears from the list.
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
                for (int i = 0; i < NPCList.RowCount; i++)
                {
                    HudList.HudListRowAccessor curNPC = NPCList[i];
                    if (((HudStaticText)curNPC[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // One row per ID is kept by Tracker_Update, so removing the first match
                        // and breaking leaves no stale rows.
                        NPCList.RemoveRow(i);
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

        private void NPCList_Click(object sender, int row, int col)
        {
            try
            {
                // Selection uses the hidden column 3 text parsed as an int; a parse or index
                // failure goes to the catch.
                int id = Int32.Parse(((HudStaticText)NPCList[row][3]).Text);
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
