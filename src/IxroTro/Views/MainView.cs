/*
 * Builds the plugin's main window from an embedded XML layout, binds its named controls to fields,
 * and keeps the window's size and position in a shared Settings object. The constructor restores
 * the saved size, location and checkbox states, then attaches the resize and move handlers and
 * runs one layout pass. View_Resize stretches every tab's list to fill the window and pins the
 * settings controls to the bottom of the settings tab. Each step reports an exception to chat and
 * to the repository instead of letting it escape, and Dispose releases the window once.
 */
using System;
using System.Drawing;
using VirindiViewService;
using VirindiViewService.Controls;

namespace IxroTro.Views
{
    public class MainView : IDisposable
    {
        /// <summary>
        /// Filled by the XML parser in the constructor and handed to the HudView; the title and
        /// icon are set on it before the view is created.
        /// </summary>
        ViewProperties properties;
        ControlGroup controls;

        public HudView View;

        #region UI

        HudFixedLayout Wrapper;
        public HudTabView Tabs;
        /// <summary>
        /// Each layout hosts the list of the same prefix; View_Resize sizes each list to its
        /// layout, and SettingLayout also holds the settings controls below its list.
        /// </summary>
        HudFixedLayout DefinedLayout, MonsterLayout, CorpseLayout, PortalLayout, NPCLayout, PlayerLayout, SettingLayout;
        public HudList DefinedList, MonsterList, CorpseList, PortalList, NPCList, PlayerList, SettingList;

        /// <summary>
        /// These controls live inside SettingLayout; only their Y positions are recomputed on
        /// resize.
        /// </summary>
        public HudStaticText ObjClassLbl;
        public HudCombo ObjClass;
        public HudStaticText CustomNameTxtLbl;
        public HudTextBox CustomNameTxt;
        public HudCheckBox ExactChk;
        public HudButton AddSelected, AddCustom, Rescan, Reload;
        public HudCheckBox Pointer, Mark;
        public HudStaticText Note;

        #endregion

        Decal.Adapter.Wrappers.PluginHost Host;
        IxroTro.Data.IRepository DB;
        /// <summary>
        /// Shared with the caller: the move and resize handlers write the window geometry into this
        /// instance, but nothing here saves it through the repository.
        /// </summary>
        IxroTro.Data.Settings settings;

        public MainView(Decal.Adapter.Wrappers.PluginHost h, IxroTro.Data.IRepository r, IxroTro.Data.Settings settings)
        {
            try
            {
                Host = h;
                DB = r;
                this.settings = settings;

                VirindiViewService.XMLParsers.Decal3XMLParser parser = new VirindiViewService.XMLParsers.Decal3XMLParser();

                // The resource name must match the embedded manifest resource; the parser outputs
                // both the view properties and the control group.
                parser.ParseFromResource("IxroTro.Views.MainView.xml", out properties, out controls);

                properties.Title = AppFunctions.GetPluginName();
                properties.Icon = AppFunctions.GetIcon();
                View = new HudView(properties, controls);

                // Each lookup uses "as", so a missing name or a different control type leaves the
                // field null; a later use of it then throws inside this try and ends up in the
                // catch below.
                Wrapper = View.Controls["Wrapper"] as VirindiViewService.Controls.HudFixedLayout;
                Tabs = View.Controls["Tabs"] as VirindiViewService.Controls.HudTabView;
                DefinedList = View.Controls["DefinedList"] as HudList;
                DefinedLayout = View.Controls["DefinedLayout"] as HudFixedLayout;
                MonsterList = View.Controls["MonsterList"] as HudList;
                MonsterLayout = View.Controls["MonsterLayout"] as HudFixedLayout;
                CorpseList = View.Controls["CorpseList"] as HudList;
                CorpseLayout = View.Controls["CorpseLayout"] as HudFixedLayout;
                PortalList = View.Controls["PortalList"] as HudList;
                PortalLayout = View.Controls["PortalLayout"] as HudFixedLayout;
                NPCList = View.Controls["NPCList"] as HudList;
                NPCLayout = View.Controls["NPCLayout"] as HudFixedLayout;
                PlayerList = View.Controls["PlayerList"] as HudList;
                PlayerLayout = View.Controls["PlayerLayout"] as HudFixedLayout;
                SettingList = View.Controls["SettingList"] as HudList;
                SettingLayout = View.Controls["SettingLayout"] as HudFixedLayout;

                ObjClassLbl = View.Controls["ObjClassLbl"] as HudStaticText;
                ObjClass = View.Controls["ObjClass"] as HudCombo;
                CustomNameTxtLbl = View.Controls["CustomNameTxtLbl"] as HudStaticText;
                CustomNameTxt = View.Controls["CustomNameTxt"] as HudTextBox;
                ExactChk = View.Controls["ExactChk"] as HudCheckBox;
                AddSelected = View.Controls["AddSelected"] as HudButton;
                AddCustom = View.Controls["AddCustom"] as HudButton;
                Rescan = View.Controls["Rescan"] as HudButton;
                Reload = View.Controls["Reload"] as HudButton;
                Pointer = View.Controls["Pointer"] as HudCheckBox;
                Mark = View.Controls["Mark"] as HudCheckBox;
                Note = View.Controls["Note"] as HudStaticText;

                View.UserResizeable = true;
                View.MinimumClientArea = new System.Drawing.Size(327, 225);

                Mark.Checked = settings.Markers;
                Pointer.Checked = settings.Pointer;

                // A zero or negative stored size means none was saved, so the size from the XML
                // layout is kept.
                if (settings.Width > 0) this.View.Width = settings.Width;
                if (settings.Height > 0) this.View.Height = settings.Height;
                // Both coordinates must be non-negative for the saved position to be applied;
                // otherwise the window keeps its default placement.
                if (settings.X >= 0 && settings.Y >= 0) this.View.Location = new Point(settings.X, settings.Y);

                // Handlers are attached only after the saved size and location are applied, so
                // restoring them does not run the layout once per property; a restored size is
                // laid out once here.
                this.View.Resize += new EventHandler(View_Resize);
                this.View.Moved += new EventHandler(View_Moved);
                // Because the handlers were attached after the size was set, layout is run by hand
                // here; one saved dimension is enough to trigger it.
                if (settings.Width > 0 || settings.Height > 0) View_Resize(View, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // If this runs before the view is built, View stays null, which Dispose tolerates.
                Host.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
        /// <summary>
        /// Guards Dispose so the view is released at most once.
        /// </summary>
        bool Disposed = false;
        #region View_XXX

        private void View_Moved(object sender, EventArgs e)
        {
            try
            {
                // Only the in-memory settings object is updated; every move overwrites the last
                // position.
                settings.X = this.View.Location.X;
                settings.Y = this.View.Location.Y;
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        private void View_Resize(object sender, EventArgs e)
        {
            try
            {
                // The size is stored first, so it reaches the settings object even if a later
                // layout call throws.
                int width = View.Width;
                int height = View.Height;
                settings.Width = width;
                settings.Height = height;
                // Height in pixels reserved at the bottom of the settings tab for the settings
                // controls; the settings list gets the rest.
                int settingsHeight = 150;

                // The tab view fills the wrapper, and every list except the settings list fills
                // its whole layout.
                Wrapper.SetControlRect(Tabs, new System.Drawing.Rectangle(0, 0, width, height));
                DefinedLayout.SetControlRect(DefinedList, new System.Drawing.Rectangle(0, 0, width, height));
                MonsterLayout.SetControlRect(MonsterList, new System.Drawing.Rectangle(0, 0, width, height));
                CorpseLayout.SetControlRect(CorpseList, new System.Drawing.Rectangle(0, 0, width, height));
                PortalLayout.SetControlRect(PortalList, new System.Drawing.Rectangle(0, 0, width, height));
                NPCLayout.SetControlRect(NPCList, new System.Drawing.Rectangle(0, 0, width, height));
                PlayerLayout.SetControlRect(PlayerList, new System.Drawing.Rectangle(0, 0, width, height));
                // For a 300-pixel-high window the settings list is 150 pixels high and the
                // settings block starts at Y 150.
                SettingLayout.SetControlRect(SettingList, new System.Drawing.Rectangle(0, 0, width, height - settingsHeight));
                // Column 1 takes the width minus 190 pixels; at a width of 400 it becomes 210
                // pixels.
                DefinedList.SetColumnWidth(1, width - 190);
                MonsterList.SetColumnWidth(1, width - 190);
                CorpseList.SetColumnWidth(1, width - 190);
                PortalList.SetColumnWidth(1, width - 190);
                NPCList.SetColumnWidth(1, width - 190);
                PlayerList.SetColumnWidth(1, width - 190);
                // Column 0 of the settings list takes the width minus 150; at a width of 400 it
                // becomes 250 pixels.
                SettingList.SetColumnWidth(0, width - 150);

                // Each settings control keeps its X, width and height from the layout and only its
                // Y is recomputed as an offset from height - settingsHeight, so the block stays pinned to the
                // bottom edge.
                System.Drawing.Rectangle rect = SettingLayout.GetControlRect(ObjClassLbl);
                SettingLayout.SetControlRect(ObjClassLbl, new System.Drawing.Rectangle(rect.X, height - settingsHeight, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(ObjClass);
                // With height 300 the label sits at Y 150 and this combo at Y 165, and the rows
                // below follow at 185, 200, 225, 250 and 268.
                SettingLayout.SetControlRect(ObjClass, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 15, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(CustomNameTxtLbl);
                SettingLayout.SetControlRect(CustomNameTxtLbl, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 35, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(CustomNameTxt);
                SettingLayout.SetControlRect(CustomNameTxt, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 50, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(ExactChk);
                // The checkbox sits two pixels below the text box's offset, which places them on
                // the same row.
                SettingLayout.SetControlRect(ExactChk, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 52, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(AddSelected);
                // The four buttons share offset 75, so they form one row; their X positions come
                // from the layout.
                SettingLayout.SetControlRect(AddSelected, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 75, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(AddCustom);
                SettingLayout.SetControlRect(AddCustom, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 75, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(Rescan);
                SettingLayout.SetControlRect(Rescan, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 75, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(Reload);
                SettingLayout.SetControlRect(Reload, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 75, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(Pointer);
                // The pointer and marker checkboxes share one row, and the note sits 18 pixels
                // below it.
                SettingLayout.SetControlRect(Pointer, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 100, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(Mark);
                SettingLayout.SetControlRect(Mark, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 100, rect.Width, rect.Height));
                rect = SettingLayout.GetControlRect(Note);
                SettingLayout.SetControlRect(Note, new System.Drawing.Rectangle(rect.X, height - settingsHeight + 118, rect.Width, rect.Height));
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Disposes managed resources and tells the garbage collector that no finalization is
        /// needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed resources are touched only when called from Dispose; the flag is set in either
        /// case, so repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    // View can be null when the constructor failed before creating it.
                    if (View != null) View.Dispose();
                }

                Disposed = true;
            }
        }
    }
}
