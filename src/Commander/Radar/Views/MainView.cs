/*
 * Builds the radar plugin's resizable window from an XML layout embedded in the assembly, looks up
 * each named control into public fields for other code to use, and restores saved checkbox states,
 * size and position from the UI settings object. On each resize, the tab view and every tab's list
 * are stretched to fill the window, one list column grows with the width, and the settings tab's
 * controls are pinned to a 150-pixel band at the bottom. Exceptions during construction or layout
 * are written to chat and recorded through the repository instead of being thrown. Disposing the
 * instance disposes the window.
 */
namespace Commander.Radar.Views
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Reflection;
	using System.Windows.Forms;
	using Decal.Adapter;
	using Decal.Adapter.Wrappers;
	using VirindiViewService;
	using VirindiViewService.Controls;
	using Commander.Radar.Data;

	public class MainView : IDisposable
	{
		/// <summary>
		/// Both are filled by the parser's out parameters and then handed to the HudView
		/// constructor; they are not used after that.
		/// </summary>
		private ViewProperties properties;
		private ControlGroup controls;

		public HudView View;
		private HudFixedLayout Wrapper;
		public HudTabView Tabs;
		private HudFixedLayout DefinedLayout;
		private HudFixedLayout MonsterLayout;
		private HudFixedLayout CorpseLayout;
		private HudFixedLayout PortalLayout;
		private HudFixedLayout NPCLayout;
		private HudFixedLayout PlayerLayout;
		private HudFixedLayout SettingLayout;
		public HudList DefinedList;
		public HudList MonsterList;
		public HudList CorpseList;
		public HudList PortalList;
		public HudList NPCList;
		public HudList PlayerList;
		public HudList SettingList;
		public HudStaticText ObjClassLbl;
		public HudCombo ObjClass;
		public HudStaticText CustomNameTxtLbl;
		public HudTextBox CustomNameTxt;
		public HudCheckBox ExactChk;
		public HudButton AddSelected;
		public HudButton AddCustom;
		public HudButton Rescan;
		public HudButton Reload;
		public HudCheckBox Mark;
		public HudCheckBox Beeper;
		public HudCheckBox Pointer;
		public HudStaticText Note;

		private PluginHost Host;
		private XMLRepository DB;

		public MainView(PluginHost h, XMLRepository r, UI u)
        {
			try
            {
                // Host and DB are assigned before anything that can throw, so the catch block
                // below can report errors from every later step.
                Host = h;
                DB = r;

				VirindiViewService.XMLParsers.Decal3XMLParser parser = new VirindiViewService.XMLParsers.Decal3XMLParser();
				// The resource name must match the embedded XML's manifest name exactly.
				parser.ParseFromResource("Commander.Radar.Views.MainView.xml", out properties, out controls);

				// Title and icon are set on the parsed properties before the HudView is built,
				// because the view takes them from these properties.
				properties.Title = GetPluginName();
				properties.Icon = GetIcon();
				View = new HudView(properties, controls);

				// Each lookup uses as, so a control that is missing from the XML or has another
				// type leaves its field null instead of failing here.
				Wrapper = View.Controls["Wrapper"] as HudFixedLayout;
				Tabs = View.Controls["Tabs"] as HudTabView;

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

				Beeper = View.Controls["Beeper"] as HudCheckBox;
				Mark = View.Controls["Mark"] as HudCheckBox;
				Pointer = View.Controls["Pointer"] as HudCheckBox;
				Note = View.Controls["Note"] as HudStaticText;

				View.UserResizeable = true;
				// Keeps the user from shrinking the window below 327 by 225 pixels.
				View.MinimumClientArea = new Size(327, 225);

				Mark.Checked = u.UseMarkers;
				Pointer.Checked = u.UsePointer;
				Beeper.Checked = u.UseAlerts;

				// A saved width or height of zero or less means no saved value, so the XML's
				// default size is kept.
				if (u.Width > 0)
					View.Width = u.Width;
				if (u.Height > 0)
					View.Height = u.Height;
				// The location is restored only when both coordinates are non-negative; for
				// example, X = 100 and Y = -1 keeps the default position.
				if (u.X >= 0 && u.Y >= 0)
					View.Location = new Point(u.X, u.Y);

				// The handler is attached last, after the saved size is applied, so setting Width
				// and Height above does not run the layout code twice; it is run once here instead
				// so that a restored size lays the controls out.
				View.Resize += new EventHandler(View_Resize);
				if (u.Width > 0 || u.Height > 0)
					View_Resize(View, EventArgs.Empty);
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
                int vwidth = View.Width;
                int vheight = View.Height;
                // sheight is the height of the band at the bottom of the settings tab that holds
                // its controls. For a window 400 tall, the settings list gets 250 pixels and the
                // band starts at y = 250.
                int sheight = 150;

                // Every list except the settings list fills the whole window, so its tab shows
                // nothing but the list.
                Wrapper.SetControlRect(Tabs, new Rectangle(0, 0, vwidth, vheight));

				DefinedLayout.SetControlRect(DefinedList, new Rectangle(0, 0, vwidth, vheight));

				MonsterLayout.SetControlRect(MonsterList, new Rectangle(0, 0, vwidth, vheight));

				CorpseLayout.SetControlRect(CorpseList, new Rectangle(0, 0, vwidth, vheight));

				PortalLayout.SetControlRect(PortalList, new Rectangle(0, 0, vwidth, vheight));

				NPCLayout.SetControlRect(NPCList, new Rectangle(0, 0, vwidth, vheight));

				PlayerLayout.SetControlRect(PlayerList, new Rectangle(0, 0, vwidth, vheight));

				SettingLayout.SetControlRect(SettingList, new Rectangle(0, 0, vwidth, vheight - sheight));

				// Column 1 of each list takes the width left after 190 pixels for the other
				// columns; at the minimum width of 327 it gets 137. The settings list's column 0
				// takes the width minus 150, so 177 at that width.
				DefinedList.SetColumnWidth(1, vwidth - 190);
				MonsterList.SetColumnWidth(1, vwidth - 190);
				CorpseList.SetColumnWidth(1, vwidth - 190);
				PortalList.SetColumnWidth(1, vwidth - 190);
				NPCList.SetColumnWidth(1, vwidth - 190);
				PlayerList.SetColumnWidth(1, vwidth - 190);
				SettingList.SetColumnWidth(0, vwidth - 150);

				// Each settings control keeps the X, width and height it has from the XML; only Y
				// is recomputed as an offset from the band's top. With a window 400 tall, ObjClass
				// lands at y = 265 and the button row at 325.
				Rectangle objClassLblRect = SettingLayout.GetControlRect(ObjClassLbl);
				SettingLayout.SetControlRect(ObjClassLbl, new Rectangle(objClassLblRect.X, vheight - sheight + 0, objClassLblRect.Width, objClassLblRect.Height));

				Rectangle objClassRect = SettingLayout.GetControlRect(ObjClass);
				SettingLayout.SetControlRect(ObjClass, new Rectangle(objClassRect.X, vheight - sheight + 15, objClassRect.Width, objClassRect.Height));

				Rectangle customNameTxtLblRect = SettingLayout.GetControlRect(CustomNameTxtLbl);
				SettingLayout.SetControlRect(CustomNameTxtLbl, new Rectangle(customNameTxtLblRect.X, vheight - sheight + 35, customNameTxtLblRect.Width, customNameTxtLblRect.Height));

				Rectangle customNameTxtRect = SettingLayout.GetControlRect(CustomNameTxt);
				SettingLayout.SetControlRect(CustomNameTxt, new Rectangle(customNameTxtRect.X, vheight - sheight + 50, customNameTxtRect.Width, customNameTxtRect.Height));

				Rectangle exactChkRect = SettingLayout.GetControlRect(ExactChk);
				SettingLayout.SetControlRect(ExactChk, new Rectangle(exactChkRect.X, vheight - sheight + 52, exactChkRect.Width, exactChkRect.Height));

				Rectangle addSelectedRect = SettingLayout.GetControlRect(AddSelected);
				// AddSelected, AddCustom, Rescan and Reload share the row at offset 75 and are
				// kept apart only by their X positions from the XML; Beeper and Mark share offset
				// 100, and Pointer and Note share 118.
				SettingLayout.SetControlRect(AddSelected, new Rectangle(addSelectedRect.X, vheight - sheight + 75, addSelectedRect.Width, addSelectedRect.Height));

				Rectangle addCustomRect = SettingLayout.GetControlRect(AddCustom);
				SettingLayout.SetControlRect(AddCustom, new Rectangle(addCustomRect.X, vheight - sheight + 75, addCustomRect.Width, addCustomRect.Height));

				Rectangle rescanRect = SettingLayout.GetControlRect(Rescan);
				SettingLayout.SetControlRect(Rescan, new Rectangle(rescanRect.X, vheight - sheight + 75, rescanRect.Width, rescanRect.Height));

				Rectangle reloadRect = SettingLayout.GetControlRect(Reload);
				SettingLayout.SetControlRect(Reload, new Rectangle(reloadRect.X, vheight - sheight + 75, reloadRect.Width, reloadRect.Height));

				Rectangle beeperRect = SettingLayout.GetControlRect(Beeper);
				SettingLayout.SetControlRect(Beeper, new Rectangle(beeperRect.X, vheight - sheight + 100, beeperRect.Width, beeperRect.Height));

				Rectangle markRect = SettingLayout.GetControlRect(Mark);
				SettingLayout.SetControlRect(Mark, new Rectangle(markRect.X, vheight - sheight + 100, markRect.Width, markRect.Height));

				Rectangle pointerRect = SettingLayout.GetControlRect(Pointer);
				SettingLayout.SetControlRect(Pointer, new Rectangle(pointerRect.X, vheight - sheight + 118, pointerRect.Width, pointerRect.Height));

				Rectangle noteRect = SettingLayout.GetControlRect(Note);
				SettingLayout.SetControlRect(Note, new Rectangle(noteRect.X, vheight - sheight + 118, noteRect.Width, noteRect.Height));
			}   
            catch (Exception ex) 
            { 
                Host.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                DB.RecordException(ex);
            }
		}

        #region IDisposable Members

		/// <summary>
		/// Standard dispose pattern: the work is done in Dispose(bool) with disposing true, and
		/// finalization is suppressed afterwards.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The Disposed flag makes repeated calls do nothing, so the view is disposed at most
			// once.
			if (!this.Disposed)
			{
				if (disposing)
				{
					if (View != null)
						View.Dispose();
				}

				Disposed = true;
			}
		}

		#endregion

		private bool Disposed;

		/// <summary>
		/// Returns null when the embedded image is missing or cannot be loaded, so the caller may
		/// set a null icon on the view.
		/// </summary>
		public ACImage GetIcon()
		{
			ACImage icon = null;

            try
            {
                Assembly currAsm = typeof(MainView).Assembly;
                using (Stream imageStream = currAsm.GetManifestResourceStream("Commander.Radar.Images.icon.png"))
                {
                    if (imageStream != null)
                    {
                        // The bitmap is disposed as soon as the ACImage has been built from it.
                        using (Bitmap bitmap = new Bitmap(imageStream))
                            icon = new ACImage(bitmap);
                    }
                }
            }             
            catch (Exception ex) 
            { 
                // Errors are recorded through a new repository instead of the DB field, so this
                // method works even when no instance state has been set.
                new XMLRepository().RecordException(ex);
            }

			return icon;
		}

		public string GetPluginName()
		{
			string info = string.Empty;

			try
            {
                Assembly currAsm = typeof(MainView).Assembly;
                info = string.Format("{0} v{1}.{2}", currAsm.GetName().Name, currAsm.GetName().Version.Major, currAsm.GetName().Version.Minor);
            }
			catch (Exception ex) 
            { 
                new XMLRepository().RecordException(ex);
            }

			return info;
		}
	}
}
