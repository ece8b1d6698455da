/*
 * Decal plugin that sorts nearby world objects into six HUD lists (rule matches, monsters,
 * corpses, portals, NPCs and other players) and shows each object's coordinates and distance.
 * Startup only hooks plugin init and login. PluginInitComplete then loads the settings, builds the
 * view, subscribes to world and UI events and starts a 5-second timer. Create, release and destroy
 * events add or remove rows as objects appear and go. Refresh, run by the timer, revalidates every
 * row. Rows are found by the object id kept as text in a hidden last column. Matched objects can
 * carry 3D markers held in Shapes, and clicking a row can aim one pointer arrow at that object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using VirindiViewService.Controls;

using IxroTro.Data;
using IxroTro.Views;

namespace IxroTro
{
    [FriendlyName("Commnader Radar")]
    public class PluginCore : PluginBase
    {
        /// <summary>
        /// Id of the object the pointer arrow aims at, or 0 when no arrow is tracked. Release,
        /// destroy and Refresh compare incoming ids with it to decide whether to dispose
        /// PointArrow.
        /// </summary>
        int LastSelected = 0;
        /// <summary>
        /// Becomes true at login. Until then AddWorldObject queues its detection lines in PreFound
        /// instead of printing them to chat.
        /// </summary>
        bool Init = false;
        /// <summary>
        /// Mirrors the Mark checkbox and decides whether rule matches get markers. It is first
        /// loaded from MySetting.Markers at init.
        /// </summary>
        bool UseMarkers = false;
        /// <summary>
        /// Mirrors the Pointer checkbox. When false, TrackerList_Click selects the object but
        /// creates no arrow.
        /// </summary>
        bool UsePointer = false;

        /// <summary>
        /// In-memory settings. Its Entries list holds the match rules that IsUserDefined reads, and
        /// the whole object is saved when a rule is added or removed and at shutdown.
        /// </summary>
        Settings MySetting;
        /// <summary>
        /// Repository for loading and saving settings, handing out the highest rule ID and
        /// recording exceptions.
        /// </summary>
        IRepository DB;

        /// <summary>
        /// Created in Current_PluginInitComplete, so it is null before init. Every world, timer and
        /// UI handler writes into its lists and depends on that order.
        /// </summary>
        MainView Form;
        /// <summary>
        /// WinForms timer, so Refresh runs on the UI thread between other event handlers rather
        /// than concurrently with them.
        /// </summary>
        Timer Refresher;

        /// <summary>
        /// The single pointer arrow created by TrackerList_Click. It is disposed on deselection,
        /// release, destroy, disabling the pointer or shutdown.
        /// </summary>
        D3DObj PointArrow;
        /// <summary>
        /// Markers stored by object id. Entries are added only while UseMarkers is on, and turning
        /// markers off disposes everything stored here.
        /// </summary>
        Dictionary<int, D3DObj> Shapes;
        /// <summary>
        /// Detection messages gathered before login. CharacterFilter_LoginComplete prints them and
        /// then sets this to null.
        /// </summary>
        List<string> PreFound;


        /// <summary>
        /// Creates only the repository and collections and hooks two events. The view and world
        /// hooks wait for PluginInitComplete because the settings are not loaded yet.
        /// </summary>
        protected override void Startup()
        {
            try
            {
                DB = new XMLRepository();
                Shapes = new Dictionary<int, D3DObj>();
                PreFound = new List<string>();
                CoreManager.Current.PluginInitComplete += new EventHandler<EventArgs>(Current_PluginInitComplete);
                Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
            }

            catch (Exception e)
            {
                // Every handler in this class reports failures to chat with the same prefix and
                // records them through DB, so an exception in one event stays inside that handler.
                Host.Actions.AddChatText("[Radar] Exception: " + e.Message, 5);
                DB.RecordException(e);
            }
        }

        protected override void Shutdown()
        {
            try
            {
                // Settings are saved first, so the current Markers, Pointer and rule entries
                // persist even if a later teardown step throws.
                DB.SaveSetting(MySetting);
                
                // The timer is stopped and disposed before the view, so no tick can run Refresh
                // against a disposed Form.
                Refresher.Stop();
                Refresher.Dispose();
                foreach (D3DObj d3dobj in Shapes.Values)
                    d3dobj.Dispose();
                Shapes.Clear();

                if (PointArrow != null)
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                }

                // A newly created delegate unsubscribes correctly because delegate equality
                // compares the target and method, not the instance.
                CoreManager.Current.PluginInitComplete -= new EventHandler<EventArgs>(Current_PluginInitComplete);
                Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
                Core.WorldFilter.CreateObject -= new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
                Core.WorldFilter.ReleaseObject -= new EventHandler<ReleaseObjectEventArgs>(WorldFilter_ReleaseObject);
                Core.ItemDestroyed -= new EventHandler<ItemDestroyedEventArgs>(Core_ItemDestroyed);
                Core.ItemSelected -= new EventHandler<ItemSelectedEventArgs>(Core_ItemSelected);
                Core.CommandLineText -= new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);

                // The view is disposed only after every event is unhooked, since those handlers
                // dereference Form.
                Form.Dispose();
                Form = null;
            }

            catch (Exception e)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + e.Message, 5);
                DB.RecordException(e);
            }
        }

        protected void Current_PluginInitComplete(object sender, EventArgs e)
        {
            try
            {
                // Settings are loaded before MainView is built, because the view and ReloadSetting
                // use them.
                MySetting = DB.GetSetting();
                Form = new MainView(Host, DB, MySetting);
                ReloadSetting();

                // The flags are copied from the saved settings so markers and the pointer resume
                // in their last state.
                UseMarkers = MySetting.Markers;
                UsePointer = MySetting.Pointer;

                // World events are subscribed only now that Form exists, because their handlers
                // add rows to its lists.
                Core.WorldFilter.CreateObject += new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
                Core.WorldFilter.ReleaseObject += new EventHandler<ReleaseObjectEventArgs>(WorldFilter_ReleaseObject);
                Core.ItemDestroyed += new EventHandler<ItemDestroyedEventArgs>(Core_ItemDestroyed);
                Core.ItemSelected += new EventHandler<ItemSelectedEventArgs>(Core_ItemSelected);
                Core.CommandLineText += new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);

                // Fires every 5000 ms and calls Refresh, which keeps coordinates and distances
                // current and prunes stale rows.
                Refresher = new Timer();
                Refresher.Interval = 5 * 1000; 
                Refresher.Tick += new EventHandler(Refresher_Tick);
                Refresher.Start();

                // Index 0 holds "Any" with value -1, followed by every ObjectClass name.
                // AddCustom_Hit reads the displayed text and resets the selection to index 0.
                Form.ObjClass.AddItem("Any", -1);
                foreach (ObjectClass objClass in Enum.GetValues(typeof(ObjectClass)))
                    Form.ObjClass.AddItem(objClass.ToString(), objClass);

                // All six tracker lists share one click handler, which finds the clicked list
                // through sender.
                Form.DefinedList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);
                Form.MonsterList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);
                Form.CorpseList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);
                Form.PortalList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);
                Form.NPCList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);
                Form.PlayerList.Click += new VirindiViewService.Controls.HudList.delClickedControl(TrackerList_Click);

                Form.AddSelected.Hit += new EventHandler(AddSelected_Hit);
                Form.AddCustom.Hit += new EventHandler(AddCustom_Hit);
                Form.Reload.Hit += new EventHandler(Reload_Hit);
                Form.Rescan.Hit += new EventHandler(Rescan_Hit);

                // The settings list has its own handler because its layout differs: the remove
                // picture is in column 3 and the hidden ID in column 4.
                Form.SettingList.Click += new VirindiViewService.Controls.HudList.delClickedControl(SettingList_Click);

                Form.Pointer.Change += new EventHandler(Pointer_Change);
                Form.Mark.Change += new EventHandler(Mark_Change);
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Turning markers on marks each current DefinedList row whose object is still valid. Rows
        /// added later get markers in AddWorldObject. Turning markers off disposes every stored
        /// marker.
        /// </summary>
        private void Mark_Change(object sender, EventArgs e)
        {
            try
            {
                UseMarkers = Form.Mark.Checked;
                MySetting.Markers = UseMarkers;

                if (UseMarkers)
                {
                    HudList.HudListRowAccessor row = null;
                    for(int i = 0; i < Form.DefinedList.RowCount; i++)
                    {
                        row = Form.DefinedList[i];
                        HudStaticText cell = (HudStaticText)row[5];
                        // The object id is read from hidden column 5 of the row.
                        int id = Convert.ToInt32(cell.Text);

                        if (Core.Actions.IsValidObject(id))
                        {
                            // These marker settings match the ones in AddWorldObject, so markers
                            // look the same whichever path created them.
                            D3DObj d3dobj = Core.D3DService.MarkObjectWithShape(id, D3DShape.VerticalArrow, System.Drawing.Color.LightGreen.ToArgb());
                            d3dobj.Scale(2f);
                            d3dobj.PBounce = 1;
                            d3dobj.Autoscale = false;
                            d3dobj.HBounce = 1;
                            d3dobj.Visible = true;

                            // Shapes keeps at most one entry per id. The Add is guarded because
                            // adding a duplicate key to a Dictionary throws.
                            if (!Shapes.ContainsKey(id))
                                Shapes.Add(id, d3dobj);
                        }
                    }
                }

                else
                {
                    // Keys are copied first because removing from a Dictionary while enumerating
                    // its Keys throws InvalidOperationException.
                    List<int> ids = new List<int>();

                    foreach (int id in Shapes.Keys)
                        ids.Add(id);

                    foreach (int id in ids)
                    {
                        Shapes[id].Dispose();
                        Shapes.Remove(id);
                    }
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Turning the pointer off disposes any arrow and clears LastSelected. Turning it on
        /// creates nothing until the next row click.
        /// </summary>
        private void Pointer_Change(object sender, EventArgs e)
        {
            try
            {
                UsePointer = Form.Pointer.Checked;
                MySetting.Pointer = UsePointer;

                if (!UsePointer)
                {
                    if (PointArrow != null)
                    {
                        PointArrow.Dispose();
                        PointArrow = null;
                    }

                    LastSelected = 0;
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Each command must match the whole chat text, ignoring case. "/radar !refresh" matches,
        /// but "/radar !refresh now" matches nothing. Setting Eat stops a matched command from
        /// reaching the game.
        /// </summary>
        protected void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e)
        {
            if (e.Text.Equals("/radar !Refresh", StringComparison.OrdinalIgnoreCase))
            {
                Refresh();
                Host.Actions.AddChatText("[Radar] Refreshed", 5);
                e.Eat = true;
            }

            if (e.Text.Equals("/radar !Rescan", StringComparison.OrdinalIgnoreCase))
            {
                Rescan();
                Host.Actions.AddChatText("[Radar] Rescanned", 5);
                e.Eat = true;
            }

            if (e.Text.Equals("/radar !Reload", StringComparison.OrdinalIgnoreCase))
            {
                // Only the Entries are taken from the repository. The in-memory Markers and
                // Pointer values stay as they are.
                MySetting.Entries = DB.GetSetting().Entries;
                ReloadSetting();
                // Rescan adds newly matching objects. DefinedList rows that no longer match stay
                // until the next Refresh removes them.
                Rescan();
                Host.Actions.AddChatText("[Radar] Reloaded", 5);
                e.Eat = true;
            }

            if (e.Text.Equals("/radar !Help", StringComparison.OrdinalIgnoreCase))
            {
                Host.Actions.AddChatText("[Radar] Help Coming Soon!", 5);
                e.Eat = true;
            }
        }

        /// <summary>
        /// The checks are independent, so one object can appear in DefinedList and also in its
        /// class list.
        /// </summary>
        protected void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
        {
            try
            {
                WorldObject obj = e.New;

                if (IsUserDefined(obj))
                    AddWorldObject(obj, Form.DefinedList);

                // Monsters whose Behavior equals 0x4000014 are left out. UpdateWorldObject and
                // Refresh use the same test and must stay in step with this one.
                if (obj.ObjectClass == ObjectClass.Monster && (obj.Behavior != 0x4000014))
                    AddWorldObject(obj, Form.MonsterList);

                if (obj.ObjectClass == ObjectClass.Corpse)
                    AddWorldObject(obj, Form.CorpseList);

                if (obj.ObjectClass == ObjectClass.Portal)
                    AddWorldObject(obj, Form.PortalList);

                if (obj.ObjectClass == ObjectClass.Npc)
                    AddWorldObject(obj, Form.NPCList);

                // The player's own character is kept out of PlayerList.
                if (obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id)
                    AddWorldObject(obj, Form.PlayerList);
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// A released object is removed from all six lists, and its marker is disposed. The pointer
        /// is dropped only if it aims at this object.
        /// </summary>
        protected void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                RemoveWorldObject(e.Released.Id, Form.DefinedList);
                RemoveWorldObject(e.Released.Id, Form.MonsterList);
                RemoveWorldObject(e.Released.Id, Form.CorpseList);
                RemoveWorldObject(e.Released.Id, Form.PlayerList);
                RemoveWorldObject(e.Released.Id, Form.NPCList);
                RemoveWorldObject(e.Released.Id, Form.PortalList);

                if (Shapes.ContainsKey(e.Released.Id))
                {
                    Shapes[e.Released.Id].Dispose();
                    Shapes.Remove(e.Released.Id);
                }

                if (e.Released.Id == LastSelected && PointArrow != null)
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                    LastSelected = 0;
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Same cleanup as WorldFilter_ReleaseObject, keyed by the destroyed item's guid.
        /// </summary>
        protected void Core_ItemDestroyed(object sender, ItemDestroyedEventArgs e)
        {
            try
            {
                RemoveWorldObject(e.ItemGuid, Form.DefinedList);
                RemoveWorldObject(e.ItemGuid, Form.MonsterList);
                RemoveWorldObject(e.ItemGuid, Form.CorpseList);
                RemoveWorldObject(e.ItemGuid, Form.PlayerList);
                RemoveWorldObject(e.ItemGuid, Form.NPCList);
                RemoveWorldObject(e.ItemGuid, Form.PortalList);

                if (Shapes.ContainsKey(e.ItemGuid))
                {
                    Shapes[e.ItemGuid].Dispose();
                    Shapes.Remove(e.ItemGuid);
                }

                if (e.ItemGuid == LastSelected && PointArrow != null)
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                    LastSelected = 0;
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Init is set before the queue is flushed, so any later AddWorldObject call prints
        /// directly instead of adding to PreFound, which becomes null here.
        /// </summary>
        protected void CharacterFilter_LoginComplete(object sender, EventArgs e)
        {
            try
            {
                Host.Actions.AddChatText("[Radar] Plugin Initialized", 5);
                Init = true;

                foreach(string message in PreFound)
                    Host.Actions.AddChatText(message, 5);

                PreFound = null;
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }
        
        /// <summary>
        /// Selecting any object (a nonzero guid) drops the pointer arrow and clears LastSelected. A
        /// selection of 0 leaves the arrow in place.
        /// </summary>
        protected void Core_ItemSelected(object sender, ItemSelectedEventArgs e)
        {
            try
            {
                if (PointArrow != null && e.ItemGuid != 0)
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                    LastSelected = 0;
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Clicking column 4 removes that row from the view only. The object can return on the next
        /// Rescan or create event. Clicking any other column selects the object and, while the
        /// pointer is on, aims a new arrow at it.
        /// </summary>
        protected void TrackerList_Click(object sender, int row, int col)
        {
            try
            {
                HudList list = (HudList)sender;

                if (col == 4)
                {
                    // Only the row goes. A marker for this id stays in Shapes until Refresh,
                    // release or destroy removes it.
                    list.RemoveRow(row);
                }

                else
                {
                    // The id comes from hidden column 5. Int32.Parse throws on non-numeric text,
                    // which the catch below reports.
                    int id = Int32.Parse(((HudStaticText)(list[row][5])).Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        CoreManager.Current.Actions.SelectItem(id);

                        // Any earlier arrow is disposed before a new one is assigned to
                        // PointArrow.
                        if (PointArrow != null)
                            PointArrow.Dispose();

                        if (UsePointer)
                        {
                            PointArrow = Core.D3DService.PointToObject(id, System.Drawing.Color.Red.ToArgb());
                            LastSelected = id;
                        }
                    }
                }
            }

            catch (Exception exception)
            {
                DB.RecordException(exception);
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
            }
        }

        /// <summary>
        /// Only clicks on column 3 act. The rule whose ID matches hidden column 4 is deleted, the
        /// row is removed and the settings are saved. Refresh then drops DefinedList rows and
        /// markers that no longer match any rule.
        /// </summary>
        protected void SettingList_Click(object sender, int row, int col)
        {
            try
            {
                if (col == 3)
                {
                    HudList list = (HudList)sender;
                    int id = Int32.Parse(((HudStaticText)(Form.SettingList[row][4])).Text);
                    Entry selected = null;

                    // The loop keeps the last entry with a matching ID. If none matches, selected
                    // stays null, and List.Remove(null) returns false without throwing.
                    foreach (Entry entry in MySetting.Entries)
                        if (entry.ID == id)
                            selected = entry;

                    MySetting.Entries.Remove(selected);
                    list.RemoveRow(row);
                    DB.SaveSetting(MySetting);
                    Refresh();
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// A rule needs a name, a class other than "Any", or both. With an empty name and "Any"
        /// nothing is added. Example: an empty name with "Portal" matches every portal outside a
        /// container. "drudge" with "Any" and exact off matches any name containing "drudge",
        /// ignoring case.
        /// </summary>
        protected void AddCustom_Hit(object sender, EventArgs e)
        {
            try
            {
                Entry entry = new Entry();
                String uName = Form.CustomNameTxt.Text;
                // The class is stored as its displayed text, either "Any" or an ObjectClass name,
                // which IsUserDefined compares with ObjectClass.ToString().
                String uObjClass = ((HudStaticText)Form.ObjClass[Form.ObjClass.Current]).Text;

                if (!string.IsNullOrEmpty(uName) || !uObjClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(uName))
                        entry.Name = uName;

                    else
                        entry.Name = String.Empty;

                    entry.ObjectClass = uObjClass;
                    entry.ExactMatch = Form.ExactChk.Checked;
                    // New IDs are one above the repository maximum, so a maximum of 7 gives 8.
                    // SettingList_Click relies on these IDs to find the rule to delete.
                    entry.ID = DB.GetMaxSettingID() + 1;
                    MySetting.Entries.Add(entry);
                    DB.SaveSetting(MySetting);
                    Host.Actions.AddChatText("[Radar] Added: " + entry.Name + " " + entry.ObjectClass, 5);
                    // ReloadSetting reads from the repository, so the settings must be saved first
                    // for the new rule to appear in the list.
                    ReloadSetting();
                    Rescan();
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }

            // The inputs are reset outside the try, so they clear even after a failure or when
            // nothing was added.
            Form.CustomNameTxt.Text = String.Empty;
            Form.ObjClass.Current = 0;
            Form.ExactChk.Checked = false;
        }

        /// <summary>
        /// Adds an exact rule from the current selection's name and class. A selection of 0 means
        /// nothing is selected, and nothing is added.
        /// </summary>
        protected void AddSelected_Hit(object sender, EventArgs e)
        {
            try
            {
                int selected = CoreManager.Current.Actions.CurrentSelection;

                if (selected != 0)
                {
                    WorldObject obj = CoreManager.Current.WorldFilter[selected];
                    Entry entry = new Entry()
                    {
                        Name = obj.Name,
                        ObjectClass = obj.ObjectClass.ToString(),
                        ExactMatch = true,
                        ID = DB.GetMaxSettingID() + 1
                    };

                    MySetting.Entries.Add(entry);
                    Host.Actions.AddChatText("[Radar] Added: " + obj.Name, 5);
                    DB.SaveSetting(MySetting);
                    ReloadSetting();
                    Rescan();
                }
            }

            catch (Exception exception)
            {
                Host.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Button version of the "/radar !Rescan" chat command.
        /// </summary>
        private void Rescan_Hit(object sender, EventArgs e)
        {
            Rescan();
            Host.Actions.AddChatText("[Radar] Rescanned", 5);
        }

        /// <summary>
        /// Button version of the "/radar !Reload" chat command, with the same partial reload of
        /// Entries only.
        /// </summary>
        private void Reload_Hit(object sender, EventArgs e)
        {
            MySetting.Entries = DB.GetSetting().Entries;
            ReloadSetting();
            Rescan();
            Host.Actions.AddChatText("[Radar] Reloaded Setting", 5);
        }

        protected void Refresher_Tick(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// If a row with this id already exists, UpdateWorldObject revalidates it instead.
        /// Otherwise a new row is added with this layout: icon, name, coordinates, distance, the
        /// remove picture, and the hidden id in column 5.
        /// </summary>
        private void AddWorldObject(WorldObject obj, HudList hl)
        {
            try
            {
                bool alreadyExists = false;
                HudList.HudListRowAccessor row = null;

                for (int i = 0; i < hl.RowCount; i++)
                {
                    row = hl[i];
                    HudStaticText cell = (HudStaticText)row[5];

                    if (Convert.ToInt32(cell.Text) == obj.Id)
                    {
                        alreadyExists = true;
                        break;
                    }
                }

                if (!alreadyExists)
                {
                    String coords;
                    CoordsObject coordinates = obj.Coordinates();

                    // Negative values are flipped and labelled S or W. For example, NorthSouth
                    // -12.34 and EastWest 45.67 give "12.3S, 45.7E"; the N1 format rounds to one
                    // decimal.
                    if (coordinates.NorthSouth >= 0)
                        coords = String.Format("{0:N1}", coordinates.NorthSouth) + "N, ";

                    else
                        coords = String.Format("{0:N1}", (coordinates.NorthSouth * -1)) + "S, ";

                    if (coordinates.EastWest >= 0)
                        coords += String.Format("{0:N1}", (coordinates.EastWest)) + "E";

                    else
                        coords += String.Format("{0:N1}", (coordinates.EastWest * -1)) + "W";

                    // Distance between the object and the player's own character, as
                    // WorldFilter.Distance returns it, shown to one decimal.
                    double distance = CoreManager.Current.WorldFilter.Distance(obj.Id, CoreManager.Current.CharacterFilter.Id);

                    row = hl.AddRow();
                    ((HudPictureBox)row[0]).Image = obj.Icon;
                    ((HudStaticText)row[1]).Text = obj.Name;
                    ((HudStaticText)row[2]).Text = coords;
                    ((HudStaticText)row[3]).Text = String.Format("{0:N1}", distance);
                    ((HudPictureBox)row[4]).Image = 0x6000008;
                    ((HudStaticText)row[5]).Text = obj.Id.ToString();
                    ((HudStaticText)row[5]).Visible = false;

                    // Only DefinedList rows announce themselves in chat and, while markers are on,
                    // get a marker. Before login, the chat line is queued in PreFound.
                    if (hl.Equals(Form.DefinedList))
                    {
                        if (Init)
                            CoreManager.Current.Actions.AddChatText("[Radar] Detected: " + obj.Name, 5);

                        else
                            PreFound.Add("[Radar] Detected: " + obj.Name);

                        // The marker is made and stored in Shapes only while markers are on.
                        if (UseMarkers && !Shapes.ContainsKey(obj.Id))
                        {
                            D3DObj d3dobj = Core.D3DService.MarkObjectWithShape(obj.Id, D3DShape.VerticalArrow, System.Drawing.Color.LightGreen.ToArgb());
                            d3dobj.Scale(2f);
                            d3dobj.PBounce = 1;
                            d3dobj.Autoscale = false;
                            d3dobj.HBounce = 1;
                            d3dobj.Visible = true;
                            Shapes.Add(obj.Id, d3dobj);
                        }
                    }
                }

                else
                    UpdateWorldObject(obj, hl);
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// An object that is now inside a container is removed from the list. Otherwise the list's
        /// own inclusion test is applied again, and the row is updated if it passes or removed if
        /// not. For example, a monster whose Behavior becomes 0x4000014 leaves MonsterList.
        /// </summary>
        private void UpdateWorldObject(WorldObject obj, HudList hl)
        {
            try
            {
                if (obj.Container != 0)
                    RemoveWorldObject(obj.Id, hl);

                else
                {
                    HudList.HudListRowAccessor row = null;

                    for (int i = 0; i < hl.RowCount; i++)
                    {
                        row = hl[i];
                        HudStaticText cell = (HudStaticText)row[5];

                        if (Convert.ToInt32(cell.Text) == obj.Id)
                        {
                            // Each test also checks which list hl is, so only the test belonging
                            // to this list can pass.
                            bool good = false;

                            if (!good && hl.Equals(Form.DefinedList) && IsUserDefined(obj))
                                good = true;

                            if (!good && hl.Equals(Form.MonsterList) && obj.ObjectClass == ObjectClass.Monster && (obj.Behavior != 0x4000014))
                                good = true;

                            if (!good && hl.Equals(Form.CorpseList) && obj.ObjectClass == ObjectClass.Corpse)
                                good = true;

                            if (!good && hl.Equals(Form.PortalList) && obj.ObjectClass == ObjectClass.Portal)
                                good = true;

                            if (!good && hl.Equals(Form.NPCList) && obj.ObjectClass == ObjectClass.Npc)
                                good = true;

                            if (!good && hl.Equals(Form.PlayerList) && obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id)
                                good = true;

                            if (good)
                                 UpdateRow(obj, row);

                            else
                                RemoveWorldObject(obj.Id, hl);
                        }
                    }
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Walks from the last row to the first, so removing row i does not shift rows still to be
        /// visited. Every row with this id is removed.
        /// </summary>
        private void RemoveWorldObject(int id, HudList hl)
        {
            try
            {
                HudList.HudListRowAccessor row = null;

                for (int i = hl.RowCount - 1; i >= 0; i--)
                {
                    row = hl[i];
                    HudStaticText cell = (HudStaticText)row[5];

                    if (Convert.ToInt32(cell.Text) == id)
                        hl.RemoveRow(i);
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Rewrites all six cells in the same format as AddWorldObject, so refreshed rows look like
        /// new ones.
        /// </summary>
        private void UpdateRow(WorldObject obj, HudList.HudListRowAccessor row)
        {
            try
            {
                String coords;
                CoordsObject coordinates = obj.Coordinates();

                if (coordinates.NorthSouth >= 0)
                    coords = String.Format("{0:N1}", coordinates.NorthSouth) + "N, ";

                else
                    coords = String.Format("{0:N1}", (coordinates.NorthSouth * -1)) + "S, ";

                if (coordinates.EastWest >= 0)
                    coords += String.Format("{0:N1}", (coordinates.EastWest)) + "E";

                else
                    coords += String.Format("{0:N1}", (coordinates.EastWest * -1)) + "W";

                double distance = CoreManager.Current.WorldFilter.Distance(obj.Id, CoreManager.Current.CharacterFilter.Id);
                ((HudPictureBox)row[0]).Image = obj.Icon;
                ((HudStaticText)row[1]).Text = obj.Name;
                ((HudStaticText)row[2]).Text = coords;
                ((HudStaticText)row[3]).Text = String.Format("{0:N1}", distance);
                ((HudPictureBox)row[4]).Image = 0x6000008;
                ((HudStaticText)row[5]).Text = obj.Id.ToString();
                ((HudStaticText)row[5]).Visible = false;
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// An object inside a container never matches. Exact rules compare names case-sensitively;
        /// other rules test for the name as a substring, ignoring case. A class other than empty or
        /// "Any" must also equal ObjectClass.ToString(). A rule with no name and class "Any" leaves
        /// the result unchanged, and the first match ends the loop.
        /// </summary>
        private bool IsUserDefined(WorldObject obj)
        {
            bool eqResult = false;
            if (obj.Container != 0)
                return false;
            try
            {
                foreach (Entry entry in MySetting.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        if (entry.ExactMatch)
                        {
                            // The class comparison is case-sensitive, so a stored "monster" would
                            // not match the enum name "Monster".
                            if (!string.IsNullOrEmpty(entry.ObjectClass) && !entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                                eqResult = obj.Name.Equals(entry.Name) && obj.ObjectClass.ToString() == entry.ObjectClass;

                            else
                                eqResult = obj.Name.Equals(entry.Name);
                        }

                        else
                        {
                            if (!string.IsNullOrEmpty(entry.ObjectClass) && !entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                                eqResult = obj.Name.ToLower().Contains(entry.Name.ToLower()) && obj.ObjectClass.ToString() == entry.ObjectClass;

                            else
                                eqResult = obj.Name.ToLower().Contains(entry.Name.ToLower());
                        }
                    }

                    else
                        if (!string.IsNullOrEmpty(entry.ObjectClass) && !entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                            eqResult = obj.ObjectClass.ToString() == entry.ObjectClass;

                    if (eqResult)
                        break;
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }

            // If an exception occurs, the result is whatever had been decided before it.
            return eqResult;
        }

        /// <summary>
        /// Rebuilds SettingList from the repository rather than MySetting, so it shows what was
        /// last saved. An empty name or class appears as "Any", "E" marks exact rules and column 4
        /// holds the hidden ID.
        /// </summary>
        private void ReloadSetting()
        {
            try
            {
                Form.SettingList.ClearRows();

                foreach (Entry entry in DB.GetSetting().Entries)
                {
                    HudList.HudListRowAccessor row = Form.SettingList.AddRow();
                    ((HudStaticText)row[0]).Text = string.IsNullOrEmpty(entry.Name) ? "Any" : entry.Name;
                    ((HudStaticText)row[1]).Text = string.IsNullOrEmpty(entry.ObjectClass) ? "Any" : entry.ObjectClass;
                    ((HudStaticText)row[2]).Text = entry.ExactMatch ? "E" : string.Empty;
                    ((HudPictureBox)row[3]).Image = 0x6000008;
                    ((HudStaticText)row[4]).Text = entry.ID.ToString();
                    ((HudStaticText)row[4]).Visible = false;
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Each list is walked from the end. A row is kept and updated only if its object is still
        /// valid and still passes that list's test; otherwise it is removed. DefinedList removals
        /// also dispose the row's marker. Markers are then pruned the same way, and the pointer is
        /// dropped once its object is gone.
        /// </summary>
        private void Refresh()
        {
            try
            {
                HudList.HudListRowAccessor row = null;

                for (int i = Form.DefinedList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.DefinedList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (IsUserDefined(obj))
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    // Removing the row and its marker together keeps Shapes in step with
                    // DefinedList.
                    if (remove)
                    {
                         Form.DefinedList.RemoveRow(i);

                         if (Shapes.ContainsKey(id))
                         {
                             Shapes[id].Dispose();
                             Shapes.Remove(id);
                         }
                    }
                }

                for (int i = Form.MonsterList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.MonsterList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (obj.ObjectClass == ObjectClass.Monster && (obj.Behavior != 0x4000014))
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    if (remove)
                        Form.MonsterList.RemoveRow(i);
                }

                for (int i = Form.CorpseList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.CorpseList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (obj.ObjectClass == ObjectClass.Corpse)
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    if (remove)
                        Form.CorpseList.RemoveRow(i);
                }

                for (int i = Form.PortalList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.PortalList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (obj.ObjectClass == ObjectClass.Portal)
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    if (remove)
                        Form.PortalList.RemoveRow(i);
                }

                for (int i = Form.NPCList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.NPCList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (obj.ObjectClass == ObjectClass.Npc)
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    if (remove)
                        Form.NPCList.RemoveRow(i);
                }

                for (int i = Form.PlayerList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.PlayerList[i];
                    HudStaticText cell = (HudStaticText)row[5];
                    int id = Convert.ToInt32(cell.Text);

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (obj.ObjectClass == ObjectClass.Player)
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }

                    if (remove)
                        Form.PlayerList.RemoveRow(i);
                }

                // Keys are copied so entries can be removed from Shapes inside the loop.
                List<int> ids = new List<int>();

                foreach (int id in Shapes.Keys)
                    ids.Add(id);

                foreach (int id in ids)
                {
                    bool remove = true;

                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];

                        if (IsUserDefined(obj))
                            remove = false;
                    }

                    if (remove)
                    {
                        Shapes[id].Dispose();
                        Shapes.Remove(id);
                    }
                }

                // Clears the pointer when the object it aims at is no longer valid.
                if (LastSelected != 0 && !Core.Actions.IsValidObject(LastSelected))
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                    LastSelected = 0;
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }

        /// <summary>
        /// Routes every object WorldFilter holds exactly as WorldFilter_CreateObject does. Existing
        /// rows go through UpdateWorldObject instead of being duplicated, so repeated rescans do
        /// not add extra rows. Rescan only adds and updates rows; it removes none itself.
        /// </summary>
        private void Rescan()
        {
            try
            {
                foreach (WorldObject obj in Core.WorldFilter.GetAll())
                {
                    if (IsUserDefined(obj))
                        AddWorldObject(obj, Form.DefinedList);

                    if (obj.ObjectClass == ObjectClass.Monster && (obj.Behavior != 0x4000014))
                        AddWorldObject(obj, Form.MonsterList);

                    if (obj.ObjectClass == ObjectClass.Corpse)
                        AddWorldObject(obj, Form.CorpseList);

                    if (obj.ObjectClass == ObjectClass.Portal)
                        AddWorldObject(obj, Form.PortalList);

                    if (obj.ObjectClass == ObjectClass.Npc)
                        AddWorldObject(obj, Form.NPCList);

                    if (obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id)
                        AddWorldObject(obj, Form.PlayerList);
                }
            }

            catch (Exception exception)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + exception.Message, 5);
                DB.RecordException(exception);
            }
        }
    }
}
