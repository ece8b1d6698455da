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
    /// Keeps one list of objects that match the user's entries in the settings. Each row holds an
    /// icon, a name, coordinates and a hidden object ID in column 3, and that ID is the key for
    /// finding, removing and selecting the row.
    /// </summary>
    class UserDefinedTracker
    {
        private ObjectTracker Tracker;
        private HudList DefinedList;
        private IRepository DB;
        private Settings MySetting;

        /// <summary>
        /// Entry point for the user-defined tracker sub-module. Tracks objects that match the user's entries.
        /// </summary>
        /// <returns></returns>
        public UserDefinedTracker(ObjectTracker Tracker, HudList list, IRepository r, Settings s)
        {
            // If an error is caught partway through, the handlers wired before it stay attached
            // and the ones after it are never wired.
            try
            {
                this.Tracker = Tracker;
                 DefinedList = list;
                 DB = r;
                 MySetting = s;

                //Add the trackers event handlers
                this.Tracker.ObjectChanged += new Action<TrackedObject>(Tracker_Update);
                // Created and changed objects go through the same path, so an object that is
                // changed to stop matching has its row removed by the else branch below.
                this.Tracker.ObjectCreated += new Action<TrackedObject>(Tracker_Update);
                this.Tracker.ObjectReleased += new Action<TrackedObject>(Tracker_Delete);


                //Add the Listview event handlers
                DefinedList.Click += new HudList.delClickedControl(DefinedList_Click);
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
        /// <summary>
        /// Updates the listview when the ObjectTracker adds/changes an object. 
        /// </summary>
        /// <param name="obj"></param>
        private void Tracker_Update(TrackedObject obj)
        {
            try
            {
                //Check to see if it's one of the user-selected entries...
                if (IsTrackedObject(obj))
                {
                    //This is used to tell whether the object is already in the listview
                    bool exists=false;
                    // Rows are matched by the hidden ID text, so the same object is never listed
                    // twice.
                    HudList.HudListRowAccessor item = null;

                    //Iterate all the current list items and check to see if we already have the item
                    for (int i = 0; i < DefinedList.RowCount; i++)
                    {
                        item = DefinedList[i];
                        //We'll use the object ID's stored in our list view to determine the object uniquely.  Name is not unique since there can be more than one object with the same name.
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
                        // Coordinates are shown as unsigned values with compass letters, for
                        // example Y = -12.34 and X = 45.67 give "12.3S, 45.7E". N1 rounds to one
                        // decimal place and can add group separators depending on the culture.
                        if (obj.Y >= 0)
                            coords = string.Format("{0:N1}", obj.Y) + "N, ";
                        else
                            coords = string.Format("{0:N1}", obj.Y * -1) + "S, ";
                        if (obj.X >= 0)
                            coords = coords + string.Format("{0:N1}", obj.X) + "E";
                        else
                            coords = coords + string.Format("{0:N1}", obj.X * -1) + "W";
                        
                        //Add the new row to the listview
                        item = DefinedList.AddRow();
                        ((HudPictureBox)item[0]).Image = obj.Icon;
                        ((HudStaticText)item[1]).Text = obj.Name;
                        ((HudStaticText)item[2]).Text = coords;
                        ((HudStaticText)item[3]).Text = obj.ID.ToString();
                        ((HudStaticText)item[3]).Visible = false;
                        
                        // The chat announcement fires only when a row is first added. A change to
                        // an object that is already listed neither announces it nor refreshes its
                        // coordinates.
                        CoreManager.Current.Actions.AddChatText("[Radar]: Detected: " + obj.Name, 5);
                    }
                }
                else
                {
                    // A non-matching object may never have been listed, and in that case the
                    // delete finds no row and does nothing.
                    Tracker_Delete(obj);
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
        /// <summary>
        /// Entries are checked in order and the first match wins. An entry with an empty name and a
        /// class of "Any" or empty matches nothing. The class test compares the enum's name with
        /// the entry text and is case-sensitive, while "Any" is not.
        /// </summary>
        private bool IsTrackedObject(TrackedObject obj)
        {
            bool match = false;
            try
            {
                //Check to see if the object in question matches one of the user-defined tracker entries...
                foreach (Entry entry in MySetting.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        // An exact match compares the name case-sensitively. The non-exact branch
                        // below tests whether the object name contains the entry name, ignoring
                        // case by lowercasing both.
                        if (entry.ExactMatch)
                        {
                            if (string.IsNullOrEmpty(entry.ObjectClass) || entry.ObjectClass.Equals("Any",StringComparison.OrdinalIgnoreCase))
                                match = obj.Name.Equals(entry.Name);
                            else
                                match = (obj.Name.Equals(entry.Name) && obj.ObjClass.ToString() == entry.ObjectClass);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(entry.ObjectClass) || entry.ObjectClass.Equals("Any",StringComparison.OrdinalIgnoreCase))
                                match = (obj.Name.ToLower().Contains(entry.Name.ToLower()));
                            else
                                match = (obj.Name.ToLower().Contains(entry.Name.ToLower()) && obj.ObjClass.ToString() == entry.ObjectClass);
                        }
                    }
                    //If the string is empty, then only check for match with object class...
                    else if(!string.IsNullOrEmpty(entry.ObjectClass) && !entry.ObjectClass.Equals("Any",StringComparison.OrdinalIgnoreCase))
                    {
                        // An entry with no name selects every object of that class.
                        match = (obj.ObjClass.ToString() == entry.ObjectClass);
                    }
                    // A matching entry stops the search, so a later entry cannot reset the result
                    // to false.
                    if (match) break;
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
            // If an exception is caught, the result is whatever match held at that point, usually
            // false.
            return match;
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
                for (int i = 0; i < DefinedList.RowCount; i++)
                {
                    HudList.HudListRowAccessor item = DefinedList[i];
                    if (((HudStaticText)item[3]).Text.Equals(obj.ID.ToString()))
                    {
                        // At most one row is removed, which relies on the update path never adding
                        // a duplicate ID.
                        DefinedList.RemoveRow(i);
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
        /// Event handler for the user-defined list.  It should simply select the item for us...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        private void DefinedList_Click(object sender, int row, int col)
        {
            try
            {
                // The object ID is read back from the hidden column rather than taken from the
                // sender. It parses back because it was written there with int.ToString.
                int objectID = int.Parse(((HudStaticText)DefinedList[row][3]).Text);

                // A row that has been removed, or a bad index, throws here and is only recorded
                // and reported in chat.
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
