using System;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService;
using VirindiViewService.Controls;
using IxroTro.Data;


namespace IxroTro.Trackers
{
    /// <summary>
    /// Keeps the portal list. It uses the same row layout as the user-defined list, with the hidden
    /// object ID in column 3 as the row key.
    /// </summary>
    class PortalTracker
    {
        private ObjectTracker Tracker;
        private HudList PortalList;
        private IRepository DB;

        /// <summary>
        /// This is the entry point for the Portal sub-module
        /// </summary>
        /// <returns></returns>
        public PortalTracker(ObjectTracker Tracker, HudList list, IRepository r)
        {
            try
            {
                this.Tracker = Tracker;
                PortalList = list;
                DB = r;

                //Add the trackers event handlers
                this.Tracker.ObjectChanged += new Action<TrackedObject>(Tracker_Update);
                // Changes go through the same handler as creations, so an object whose class stops
                // being Portal is dropped from the list.
                this.Tracker.ObjectCreated += new Action<TrackedObject>(Tracker_Update);
                this.Tracker.ObjectReleased += new Action<TrackedObject>(Tracker_Delete);


                //Add the Listview event handlers
                PortalList.Click += new HudList.delClickedControl(PortalList_Click);
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
        /// <summary>
        /// Updates the listview when the PortalTrackers ObjectTracker adds/changes an object. 
        /// </summary>
        /// <param name="obj"></param>
        private void Tracker_Update(TrackedObject obj)
        {
            try
            {
                //Check to see if it's a portal...
                if (obj.ObjClass == ObjectClass.Portal)
                {
                    //This is used to tell whether the object is already in the listview
                    bool exists = false;
                    // Many portals share a name, so the ID text in column 3 is what tells rows
                    // apart.
                    HudList.HudListRowAccessor item = null;
                    //Iterate all the current list items and check to see if we already have the item
                    for (int i = 0; i < PortalList.RowCount; i++)
                    {
                        item = PortalList[i];
                        //We'll use the object ID's stored in our list view to determine the object uniquely.  Name is not unique since there are many portals throughout the game
                        if (((HudStaticText)item[3]).Text.Equals(obj.ID.ToString()))
                        {
                            exists = true;
                            break;
                        }
                    }
                    //If it's a totally new item to us, generate a new row for it
                    if (!exists)
                    {
                        //Generate the coordinates string
                        string coords;
                        // Coordinates use compass letters instead of signs, for example Y = 3.05
                        // and X = -7.2 give "3.1N, 7.2W" with N1 rounding.
                        if (obj.Y >= 0)
                            coords = string.Format("{0:N1}", obj.Y) + "N, ";
                        else
                            coords = string.Format("{0:N1}", obj.Y * -1) + "S, ";
                       
                        if (obj.X >= 0)
                            coords = coords + string.Format("{0:N1}", obj.X) + "E";
                        else
                            coords = coords + string.Format("{0:N1}", obj.X * -1) + "W";

                        //Add the new row to the listview
                        item = PortalList.AddRow();
                        ((HudPictureBox)item[0]).Image = obj.Icon;
                        ((HudStaticText)item[1]).Text = obj.Name;
                        ((HudStaticText)item[2]).Text = coords;
                        ((HudStaticText)item[3]).Text = obj.ID.ToString();
                        ((HudStaticText)item[3]).Visible = false;
                    }
                }
                else
                {
                    // Deleting an object that was never listed changes nothing.
                    Tracker_Delete(obj);
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }

        /// <summary>
        /// Deletes the object from our listview when the object is released from our ObjectTracker
        /// </summary>
        /// <param name="obj"></param>
        private void Tracker_Delete(TrackedObject obj)
        {
            try
            {
                //Iterate the current items and check for a match...
                for (int i = 0; i < PortalList.RowCount; i++)
                {
                    HudList.HudListRowAccessor item = PortalList[i];
                    if (((HudStaticText)item[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // Only the first matching row is removed, because the update path never
                        // adds the same ID twice.
                        PortalList.RemoveRow(i);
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

        /// <summary>
        /// Event handler for the portal list.  It should simply select the item for us...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        private void PortalList_Click(object sender, int row, int col)
        {
            try
            {
                // Reads the ID back from the hidden column so the game can select that object.
                int objectID = int.Parse(((HudStaticText)PortalList[row][3]).Text);

                CoreManager.Current.Actions.SelectItem(objectID);
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
    }
}
