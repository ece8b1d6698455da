/*
 * Mirrors the ObjectTracker's events into a HUD list of hostile monsters, leaving out pets. Create
 * and change events share Tracker_Update, which inserts a row for a qualifying monster not yet
 * shown and removes the row of any object that does not qualify; release events remove the row
 * through Tracker_Delete. Column 3 of each row holds the object ID as hidden text and serves as
 * the key for both lookup and the click-to-select handler. Exceptions in any step are recorded in
 * the repository and echoed to chat.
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
    class MonsterTracker
    {
        private ObjectTracker Tracker;
        private HudList MonsterList;
        private IRepository DB;

        public MonsterTracker(ObjectTracker Tracker, HudList list, IRepository r)
        {
            try
            {
                this.Tracker = Tracker;
                MonsterList = list;
                DB = r;

                this.Tracker.ObjectChanged += Tracker_Update;
                this.Tracker.ObjectCreated += Tracker_Update;
                this.Tracker.ObjectReleased += Tracker_Delete;
                MonsterList.Click += MonsterList_Click;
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
                // Pets share the Monster class, so the IsPet check keeps them out; a monster that
                // later reports as a pet falls to the else branch and loses its row.
                if (obj.ObjClass == ObjectClass.Monster && !obj.IsPet)
                {
                    Boolean found = false;
                    HudList.HudListRowAccessor curMonster = null;
                    for (int i = 0; i < MonsterList.RowCount; i++)
                    {
                        curMonster = MonsterList[i];
                        // A linear scan over the rows, comparing the hidden ID text with
                        // obj.ID.ToString().
                        if (((HudStaticText)curMonster[3]).Text.Equals(obj.ID.ToString()))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        String loc;
                        // South and west are shown as positive numbers with a letter, e.g. Y =
                        // 3.05 and X = -88.2 give "3.1N, 88.2W" in the current culture's N1
                        // format.
                        if (obj.Y >= 0) { loc = string.Format("{0:N1}", obj.Y) + "N, "; }
                        else { loc = string.Format("{0:N1}", obj.Y * -1) + "S, "; }
                        if (obj.X >= 0) { loc = loc + string.Format("{0:N1}", obj.X) + "E"; }
                        else { loc = loc + string.Format("{0:N1}", obj.X * -1) + "W"; }
                        // Existing rows are not rewritten, so the location shown is the one from
                        // when the monster was first listed.
                        curMonster = MonsterList.AddRow();
                        ((HudPictureBox)curMonster[0]).Image = obj.Icon;
                        ((HudStaticText)curMonster[1]).Text = obj.Name;
                        ((HudStaticText)curMonster[2]).Text = loc;
                        ((HudStaticText)curMonster[3]).Text = obj.ID.ToString();
                        ((HudStaticText)curMonster[3]).Visible = false;
                    }
                }
                else
                {
                    // Covers both class changes and pets; for an ID with no row the removal loop
                    // does nothing.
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
                for (int i = 0; i < MonsterList.RowCount; i++)
                {
                    HudList.HudListRowAccessor curMonster = MonsterList[i];
                    if (((HudStaticText)curMonster[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // The break is correct because each ID has at most one row, and it stops
                        // the loop before indices shift after RemoveRow.
                        MonsterList.RemoveRow(i);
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

        private void MonsterList_Click(object sender, int row, int col)
        {
            try
            {
                // The row's hidden ID is parsed and passed to SelectItem; parse failures or a row
                // out of range end in the catch below.
                int id = Int32.Parse(((HudStaticText)MonsterList[row][3]).Text);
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
