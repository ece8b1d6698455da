/*
 * Fills the settings HUD list from the repository's setting entries and prepares the object-class
 * combo on the main view. The constructor seeds the combo once and then calls ReloadSetting, which
 * can be called again later to rebuild the list from scratch.
 */
using System;
using System.Drawing;
using IxroTro.Data;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService.Controls;
using IxroTro.Views;

namespace IxroTro.Trackers
{
    public class SettingTracker
    {
        private HudList SettingsList;
        private IRepository DB;
        private MainView Form;
        private Settings MySetting;

        public SettingTracker(MainView Form, IRepository DB, Settings MySetting)
        {
            try
            {
                this.Form = Form;
                SettingsList = this.Form.SettingList;
                this.DB = DB;
                this.MySetting = MySetting;

                //Setup the Class Combo Box
                HudCombo cClass = (HudCombo)Form.View["ObjClass"];
                // "Any" carries -1 as its data; each ObjectClass value follows under its enum name
                // with the enum value itself as data.
                cClass.AddItem("Any", -1);
                foreach (ObjectClass oc in Enum.GetValues(typeof(ObjectClass)))
                { cClass.AddItem(oc.ToString(), oc); }

                ReloadSetting();
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception:" + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        public void ReloadSetting()
        {
            try
            {
                // Clearing first makes each reload a full rebuild, so repeated calls never
                // duplicate rows.
                SettingsList.ClearRows();
                foreach (Entry se in DB.GetSetting().Entries)
                {
                    // Null or empty name and class show as "Any", "E" marks an exact-match entry,
                    // column 3 gets a fixed icon, and the entry ID goes as hidden text into column
                    // 4.
                    HudList.HudListRowAccessor newRow = SettingsList.AddRow();
                    ((HudStaticText)newRow[0]).Text = String.IsNullOrEmpty(se.Name) ? "Any" : se.Name;
                    ((HudStaticText)newRow[1]).Text = String.IsNullOrEmpty(se.ObjectClass) ? "Any" : se.ObjectClass;
                    ((HudStaticText)newRow[2]).Text = se.ExactMatch ? "E" : String.Empty;
                    ((HudPictureBox)newRow[3]).Image = 0x60011F8;
					((HudStaticText)newRow[4]).Text = se.ID.ToString();
                    ((HudStaticText)newRow[4]).Visible = false;
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception:" + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
    }
}
