/*
 * Keeps six HUD lists of nearby world objects up to date: objects matching user-defined rules,
 * monsters, corpses, portals, NPCs and other players. Startup creates the repository, loads the
 * rule cache and hooks plugin-init and login. Plugin-init builds the view, hooks the world,
 * selection, container and chat events, and starts a one-second refresh timer. Login restores the
 * saved per-character settings and prints any detections that were buffered before it. Each
 * tracker row stores its object id in a hidden sixth column, which id-based lookups match on,
 * while a half-second beep timer, optional 3D markers (Shapes) and a pointer arrow (PointArrow)
 * follow the defined list and are disposed when their objects leave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VirindiViewService;
using VirindiViewService.Controls;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Commander.Radar.Data;
using Commander.Radar.Views;
namespace Commander.Radar
{
    /// <summary>
    /// Decal plugin entry class. The host calls Startup and Shutdown, and every other method runs
    /// from the events those two and Current_PluginInitComplete subscribe, or from the timers they
    /// create.
    /// </summary>
    [FriendlyName("Commander Radar")]
    public class PluginCore : PluginBase
    {
        #region variables 

        /// <summary>
        /// Backing store for match rules, per-character window settings, object dumps and exception
        /// logs. Created in Startup, so every later handler depends on Startup having finished.
        /// </summary>
        private XMLRepository DB;
        /// <summary>
        /// Main view holding the six tracker lists, the rule list and the option controls. It is
        /// only created in Current_PluginInitComplete, and every world and UI handler writes to it,
        /// so those handlers are hooked there after it exists.
        /// </summary>
        private Views.MainView Form;
        /// <summary>
        /// One-second timer created in Current_PluginInitComplete. On each tick it calls Refresh,
        /// which re-validates every row and prunes markers.
        /// </summary>
        private Timer Refresher;

        /// <summary>
        /// Red arrow pointing at the object last clicked in a tracker list while the pointer option
        /// is on. It is null when no arrow is shown.
        /// </summary>
        private D3DObj PointArrow;
        /// <summary>
        /// Id of the object PointArrow points at, or 0 when there is none. Release, destroy and
        /// Refresh compare against it to decide when the arrow must be disposed.
        /// </summary>
        private int LastSelected;
        /// <summary>
        /// Green vertical-arrow markers for defined-list objects, keyed by object id. Each removal
        /// path disposes the shape before removing its key, so the marker leaves the scene along
        /// with the dictionary entry.
        /// </summary>
        private Dictionary<int, D3DObj> Shapes;
        /// <summary>
        /// Detection messages collected before login completes, while Init is false.
        /// CharacterFilter_LoginComplete prints them and then sets this field to null.
        /// </summary>
        private List<string> PreFound;
        /// <summary>
        /// False until login completes. AddWorldObject uses it to choose between printing a
        /// detection to chat at once and buffering it in PreFound.
        /// </summary>
        private bool Init;
        /// <summary>
        /// Mirrors the Mark checkbox. When true, defined-list objects get a marker as they are
        /// added.
        /// </summary>
        private bool UseMarkers;
        /// <summary>
        /// Mirrors the Pointer checkbox. When true, clicking a tracker row creates PointArrow.
        /// </summary>
        private bool UsePointer;
        /// <summary>
        /// Mirrors the Beeper checkbox. Beeper is started only while this is true and the defined
        /// list has at least one row.
        /// </summary>
        private bool UseAlerts;
        /// <summary>
        /// Cached user-defined match rules. IsUserDefined reads this cache, so any change in DB
        /// only takes effect once the cache is read again (ReloadSetting, or a rule delete).
        /// </summary>
        private Entry[] Entries;
        /// <summary>
        /// Alert timer created in Startup with a 500 ms interval. While it runs, each tick plays a
        /// short beep.
        /// </summary>
        private Timer Beeper;
        #endregion

        /// <summary>
        /// Win32 Beep from Kernel32: the first argument is the tone frequency in hertz and the
        /// second is the duration in milliseconds.
        /// </summary>
        [DllImport( "Kernel32.dll", EntryPoint = "Beep" )]
        public static extern bool Beep( int dwFreq, int dwDuration );

        #region plugin startup and shutdown
        /// <summary>
        /// Runs when the host loads the plugin. The view does not exist yet, so Startup only
        /// prepares data, the rule cache and the beep timer, and hooks the two events that finish
        /// setup later.
        /// </summary>
        protected override void Startup()
        {
            try
            {
                DB = new XMLRepository();
                Shapes = new Dictionary<int, D3DObj>();
                PreFound = new List<string>();
                // The rule cache is filled here so that IsUserDefined can classify objects created
                // before login runs ReloadSetting.
                Entries = DB.GetEntries();
                // PluginInitComplete builds the view and hooks the world events, and LoginComplete
                // applies the saved settings. The first must run before the second, because
                // LoginComplete writes to Form.
                CoreManager.Current.PluginInitComplete += new EventHandler<EventArgs>( Current_PluginInitComplete );
                Core.CharacterFilter.LoginComplete += new EventHandler( CharacterFilter_LoginComplete );

                //Sound alert
                Beeper = new Timer();
                // With a 500 ms interval and a 50 ms tone, the alert is about a tenth of each half
                // second. The timer is left stopped here and started by the alert checks
                // elsewhere.
                Beeper.Interval = 500;
                Beeper.Tick += new EventHandler( Beeper_Tick );
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Startup): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }

        /// <summary>
        /// Plays a 5000 Hz tone for 50 ms on each Beeper tick.
        /// </summary>
        private void Beeper_Tick( object sender, EventArgs e )
        {
            Beep( 5000, 50 );
        }

        /// <summary>
        /// Tears down in this order: stop the timers, dispose the markers and the arrow, unhook
        /// every event, then dispose the view.
        /// </summary>
        protected override void Shutdown()
        {
            try
            {
                if ( Beeper.Enabled ) { Beeper.Stop(); }
                Beeper = null;

                Refresher.Stop();
                // Unsubscribing with a newly created delegate works because delegates compare
                // equal when their target and method match.
                Refresher.Tick -= new System.EventHandler( Refresher_Tick );
                // Each marker is disposed before the dictionary is cleared, because clearing alone
                // only drops the references.
                foreach ( D3DObj shape in Shapes.Values ) { shape.Dispose(); }
                Shapes.Clear();
                if ( PointArrow != null ) { PointArrow.Dispose(); PointArrow = null; }
                Core.ItemSelected -= new EventHandler<ItemSelectedEventArgs>( Core_ItemSelected );
                Core.ContainerOpened -= new EventHandler<ContainerOpenedEventArgs>( Core_ContainerOpened );
                Core.CommandLineText -= new EventHandler<ChatParserInterceptEventArgs>( Core_CommandLineText );
                CoreManager.Current.PluginInitComplete -= new EventHandler<EventArgs>( Current_PluginInitComplete );
                Core.CharacterFilter.LoginComplete -= new EventHandler( CharacterFilter_LoginComplete );
                Core.WorldFilter.CreateObject -= new EventHandler<CreateObjectEventArgs>( WorldFilter_CreateObject );
                Core.WorldFilter.ReleaseObject -= new EventHandler<ReleaseObjectEventArgs>( WorldFilter_ReleaseObject );
                Core.ItemDestroyed -= new EventHandler<ItemDestroyedEventArgs>( Core_ItemDestroyed );
                // The view is disposed after its event sources are unhooked, so no handler in this
                // class still refers to it when it goes away.
                Form.Dispose();
                Form = null;
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Shutdown): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }

        /// <summary>
        /// Second setup phase, run once the host has finished starting plugins. It builds the view
        /// from the saved layout, subscribes the world and UI events, starts Refresher and fills
        /// the class dropdown.
        /// </summary>
        protected void Current_PluginInitComplete( object sender, EventArgs e )
        {
            try
            {
                // setup dashboard
                Data.UI ui = DB.GetUI( Core.CharacterFilter.Server, Core.CharacterFilter.Name );
                // Only the saved layout reaches the view here. The three option flags are copied
                // into the checkboxes and fields later, in CharacterFilter_LoginComplete.
                Form = new MainView( Host, DB, ui );
                // World events are hooked only after Form exists, because their handlers add rows
                // to its lists.
                Core.WorldFilter.CreateObject += new EventHandler<CreateObjectEventArgs>( WorldFilter_CreateObject );
                Core.WorldFilter.ReleaseObject += new EventHandler<ReleaseObjectEventArgs>( WorldFilter_ReleaseObject );
                Core.ItemDestroyed += new EventHandler<ItemDestroyedEventArgs>( Core_ItemDestroyed );
                Core.ItemSelected += new EventHandler<ItemSelectedEventArgs>( Core_ItemSelected );
                Core.ContainerOpened += new EventHandler<ContainerOpenedEventArgs>( Core_ContainerOpened );
                Core.CommandLineText += new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);

                Refresher = new Timer();
                Refresher.Interval = 1000;
                Refresher.Tick += new System.EventHandler( Refresher_Tick );
                Refresher.Start();

                // "Any" goes in first with value -1, so it sits at index 0. AddCustom_Hit resets
                // the dropdown to that index and treats the text "Any" as no class filter.
                Form.ObjClass.AddItem( "Any", -1 );
                // The enum values are listed by name and not by numeric value. For example,
                // "Corpse" sorts before "Monster", which sorts before "Npc", whatever their
                // numbers are.
                ObjectClass[] arr = (ObjectClass[] )Enum.GetValues( typeof( ObjectClass ) );
                Array.Sort<ObjectClass>( arr, delegate( ObjectClass x, ObjectClass y ) { return x.ToString().CompareTo( y.ToString() ); } );
                foreach ( ObjectClass obj in arr )
                {
                    Form.ObjClass.AddItem( obj.ToString(), obj );
                }
                // All six tracker lists share one click handler, which uses the sender to find the
                // list that was clicked.
                Form.DefinedList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.MonsterList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.CorpseList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.PortalList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.NPCList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.PlayerList.Click += new HudList.delClickedControl( TrackerList_Click );
                Form.AddSelected.Hit += new EventHandler( AddSelected_Hit );
                Form.AddCustom.Hit += new EventHandler( AddCustom_Hit );
                Form.Reload.Hit += new EventHandler( Reload_Hit );
                Form.Rescan.Hit += new EventHandler( Rescan_Hit );
                Form.SettingList.Click += new HudList.delClickedControl( SettingList_Click );
                Form.Pointer.Change += new System.EventHandler( Pointer_Change );
                Form.Mark.Change += new System.EventHandler( Mark_Change );
                Form.Beeper.Change += new System.EventHandler( Beeper_Change );
                Form.View.Moved += new System.EventHandler( View_Moved );
                Form.View.Resize += new System.EventHandler( View_Resize );
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Plugin_Complete): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }

        /// <summary>
        /// Colours the name cell of an opened corpse red in the corpse list, matching on the hidden
        /// id column.
        /// </summary>
        private void Core_ContainerOpened( object sender, ContainerOpenedEventArgs e )
        {
            try
            {
                int guid = e.ItemGuid;
                HudList.HudListRowAccessor row = null;
                // A guid of 0 identifies no object, so the scan is skipped for it.
                if ( guid != 0 )
                {
                    for ( int i = 0; i < Form.CorpseList.RowCount; i++ )
                    {
                        row = Form.CorpseList[i];
                        // Column 5 holds the object id as hidden text, so Convert.ToInt32 turns it
                        // back into an int for the comparison.
                        HudStaticText st = ( HudStaticText )row[5];

                        if ( Convert.ToInt32( st.Text ) == guid )
                        {
                            (( HudStaticText )row[1]).TextColor = System.Drawing.Color.Red;
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Container Opened ):" + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }
        #endregion

        #region load / save

        /// <summary>
        /// Stores the alert checkbox state and applies it at once. Turning the alert on starts the
        /// beep only when the defined list already has rows, and turning it off stops it. The new
        /// state is then saved.
        /// </summary>
        private void Beeper_Change( object sender, EventArgs e )
        {
            try
            {
                UseAlerts = Form.Beeper.Checked;
                if ( UseAlerts )
                {
                    if ( Form.DefinedList.RowCount > 0 && !Beeper.Enabled )
                    {
                        Beeper.Start();
                    }
                }
                else
                {
                    if ( Beeper.Enabled )
                    {
                        Beeper.Stop();
                    }
                }
                SaveUI();
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Beeper_Change): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }

        /// <summary>
        /// Every resize saves the whole window record, so the size restored at the next login is
        /// the last one reached.
        /// </summary>
        private void View_Resize( object sender, System.EventArgs e )
        {
            SaveUI();
        }

        /// <summary>
        /// Every move saves the whole window record, including the new position.
        /// </summary>
        private void View_Moved( object sender, System.EventArgs e )
        {
            SaveUI();
        }
        /// <summary>
        /// Builds a complete UI record from the view's current size and position and the three
        /// option flags, keyed by server and character name, and stores it. Other settings for the
        /// same character are overwritten, so every field has to be filled each time.
        /// </summary>
        private void SaveUI()
        {
            try
            {
                Data.UI ui = new Data.UI()
                {
                    ServerName = Core.CharacterFilter.Server,
                    PlayerName = Core.CharacterFilter.Name,
                    Height = Form.View.Height,
                    Width = Form.View.Width,
                    X = Form.View.Location.X,
                    Y = Form.View.Location.Y,
                    UsePointer = UsePointer,
                    UseMarkers = UseMarkers,
                    UseAlerts = UseAlerts
                };
                DB.SaveUI( ui );
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (SaveUI): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }
        /// <summary>
        /// Stores the marker checkbox state. Turning markers on puts a marker on each defined-list
        /// object that is still valid, and turning them off disposes every marker in Shapes. The
        /// state is then saved.
        /// </summary>
        private void Mark_Change( object sender, System.EventArgs e )
        {
            try
            {
                UseMarkers = Form.Mark.Checked;
                if ( UseMarkers )
                {
                    HudList.HudListRowAccessor row = null;
                    for ( int i = 0; i < Form.DefinedList.RowCount; i++ )
                    {
                        row = Form.DefinedList[i];
                        HudStaticText st = ( HudStaticText )row[5];
                        int id = Convert.ToInt32( st.Text );
                        // Rows can outlive their objects until the next Refresh, so only ids that
                        // still resolve get a marker.
                        if ( Core.Actions.IsValidObject( id ) )
                        {
                            // These shape settings match the ones in AddWorldObject. Markers
                            // created by either path look the same only while the two stay in
                            // step.
                            D3DObj shape = Core.D3DService.MarkObjectWithShape( id, D3DShape.VerticalArrow, Color.LightGreen.ToArgb() );
                            shape.Scale( 2f );
                            shape.PBounce = 1f;
                            shape.Autoscale = false;
                            shape.HBounce = 1f;
                            shape.Visible = true;
                            if ( !Shapes.ContainsKey( id ) )
                            {
                                Shapes.Add( id, shape );
                            }
                        }
                    }
                }
                else
                {
                    // The keys are copied first, because removing entries while enumerating
                    // Dictionary.Keys would throw InvalidOperationException.
                    List<int> keys = new List<int>();
                    foreach ( int id in Shapes.Keys )
                    {
                        keys.Add( id );
                    }
                    foreach ( int id in keys )
                    {
                        Shapes[id].Dispose();
                        Shapes.Remove( id );
                    }
                }
                SaveUI();
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Mark_Change): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }
        /// <summary>
        /// Stores the pointer checkbox state. Turning it off disposes the current arrow and resets
        /// LastSelected. Turning it on creates nothing, and the next tracker-row click draws the
        /// arrow.
        /// </summary>
        private void Pointer_Change( object sender, System.EventArgs e )
        {
            try
            {
                UsePointer = Form.Pointer.Checked;
                if ( !UsePointer )
                {
                    if ( PointArrow != null )
                    {
                        PointArrow.Dispose();
                        PointArrow = null;
                    }
                    LastSelected = 0;
                }
                SaveUI();
            }
            catch ( Exception ex )
            {
                Host.Actions.AddChatText( "[Radar] Exception (Pointer_Change): " + ex.Message, 5 );
                DB.RecordException( ex );
            }
        }

        #endregion

        #region handlers
        /// <summary>
        /// Handles the /radar chat commands. Each command matches only when it is the whole line,
        /// compared case-insensitively: "/RADAR rescan" matches, but "/radar rescan now" does not.
        /// Setting Eat keeps a matched command out of normal chat.
        /// </summary>
        protected void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e)
        {
            if(e.Text.Equals("/radar Refresh", StringComparison.OrdinalIgnoreCase)) {
                Refresh();
                Host.Actions.AddChatText("[Radar] Refreshed", 5);
                e.Eat = true;
            }

            if (e.Text.Equals("/radar Rescan", StringComparison.OrdinalIgnoreCase)){
                Rescan();
                Host.Actions.AddChatText("[Radar] Rescanned", 5);
                e.Eat = true;
            }

            if (e.Text.Equals("/radar Reload", StringComparison.OrdinalIgnoreCase)){
                ReloadSetting();
                // The rules are reread before the rescan, so new or deleted rules apply to objects
                // that are already nearby.
                Rescan();
                Host.Actions.AddChatText("[Radar] Reloaded", 5);
                e.Eat = true;
            }
            
            if (e.Text.Equals("/radar Dump", StringComparison.OrdinalIgnoreCase)){
                // Dumps the object currently selected in the game client. A selection of 0 means
                // nothing is selected, and the command only reports an error.
                int guid = CoreManager.Current.Actions.CurrentSelection;
                if(guid != 0){
                    DB.DumpWorldObject(Core.WorldFilter[guid]);
                }
                else {
                    Host.Actions.AddChatText("[Radar] Error: No object selected", 5);
                }
                e.Eat = true;
            }


            if(e.Text.Equals("/radar Help", StringComparison.OrdinalIgnoreCase) || e.Text.Equals("/radar Commands", StringComparison.OrdinalIgnoreCase)){
                Host.Actions.AddChatText("[Radar] *** Help : Commands ***", 5);
                Host.Actions.AddChatText("[Radar] /radar Help or /radar Commands - List available chat commands", 5);
                Host.Actions.AddChatText("[Radar] /radar Refresh - Refreshes currently detected list items", 5);
                Host.Actions.AddChatText("[Radar] /radar Rescan - Rescans all world objects", 5);
                Host.Actions.AddChatText("[Radar] /radar Reload - Reloads definded list and rescans world objects", 5);
                Host.Actions.AddChatText("[Radar] /radar Dump - Dump currently selected object info to chat window and XML file", 5);
                e.Eat = true;
            }           
        }


        /// <summary>
        /// Sorts a newly created world object into the lists. The checks are independent, so one
        /// object can be in the defined list and in one class list at the same time, for example a
        /// monster that matches a rule. After sorting, the beep starts if alerts are on and a
        /// defined object exists.
        /// </summary>
        protected void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
        {
            try
            {
                WorldObject obj = e.New;
                if (IsUserDefined(obj))
                {
                    AddWorldObject(obj, Form.DefinedList);
                }

                // Monsters whose Behavior equals 0x4000014 are kept out of the monster list. The
                // same test appears in UpdateWorldObject, Refresh and Rescan, and changing one
                // without the others lets rows appear and then vanish on the next refresh.
                if (obj.ObjectClass == ObjectClass.Monster && obj.Behavior != 0x4000014)
                {
                    AddWorldObject(obj, Form.MonsterList);
                }

                if (obj.ObjectClass == ObjectClass.Corpse)
                {
                    AddWorldObject(obj, Form.CorpseList);
                }

                if (obj.ObjectClass == ObjectClass.Portal)
                {
                    AddWorldObject(obj, Form.PortalList);
                }

                if (obj.ObjectClass == ObjectClass.Npc)
                {
                    AddWorldObject(obj, Form.NPCList);
                }

                // Your own character is a Player object, so it is excluded by id.
                if (obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id )
                {
                    AddWorldObject(obj, Form.PlayerList);
                }

                // The alert starts when the defined list holds at least one row. It is only
                // stopped where rows can disappear.
                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled )
                {
                    Beeper.Start();
                }
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (WF_CreateObject): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// An object leaving the world is removed from all six lists. Its marker is disposed, the
        /// arrow is dropped if it pointed at this object, and the beep stops if the defined list
        /// became empty.
        /// </summary>
        protected void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                RemoveWorldObject(e.Released.Id, Form.DefinedList);
                RemoveWorldObject(e.Released.Id, Form.MonsterList);
                RemoveWorldObject(e.Released.Id, Form.CorpseList);
                RemoveWorldObject(e.Released.Id, Form.PortalList);
                RemoveWorldObject(e.Released.Id, Form.NPCList);
                RemoveWorldObject(e.Released.Id, Form.PlayerList);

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

                if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                {
                    Beeper.Stop();
                }
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (WF_ReleaseObject): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Same cleanup as a release, for an item the client reports as destroyed. This path ends
        /// by starting the beep if defined rows remain, and RemoveWorldObject has already stopped
        /// it if none remain.
        /// </summary>
        protected void Core_ItemDestroyed(object sender, ItemDestroyedEventArgs e)
        {
            try
            {
                RemoveWorldObject(e.ItemGuid, Form.DefinedList);
                RemoveWorldObject(e.ItemGuid, Form.MonsterList);
                RemoveWorldObject(e.ItemGuid, Form.CorpseList);
                RemoveWorldObject(e.ItemGuid, Form.PortalList);
                RemoveWorldObject(e.ItemGuid, Form.NPCList);
                RemoveWorldObject(e.ItemGuid, Form.PlayerList);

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

                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled)
                {
                    Beeper.Start();
                }
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (ItemDestroyed): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Last setup phase. It prints the detections buffered before login, applies the saved
        /// options and window layout, and loads the rule list into the settings view.
        /// </summary>
        protected void CharacterFilter_LoginComplete(object sender, EventArgs e)
        {
            try
            {
                Host.Actions.AddChatText("[Radar] Plugin Initialized", 5);
                // Init is set before the buffer is flushed, so detections from now on go straight
                // to chat and not into PreFound.
                Init = true;
                foreach (string str in PreFound)
                {
                    Host.Actions.AddChatText(str, 5);
                }

                // The record is read again here, because the option flags are applied only at
                // login.
                Data.UI ui = DB.GetUI(Core.CharacterFilter.Server, Core.CharacterFilter.Name);
                Form.Mark.Checked = ui.UseMarkers;
                Form.Pointer.Checked = ui.UsePointer;
                Form.Beeper.Checked = ui.UseAlerts;
                UseMarkers = ui.UseMarkers;
                UsePointer = ui.UsePointer;
                UseAlerts = ui.UseAlerts;
                // Only positive sizes and non-negative positions are applied. A stored X of -1,
                // for example, leaves the view where it was created.
                if (ui.Width > 0)
                {
                    Form.View.Width = ui.Width;
                }

                if (ui.Height > 0)
                {
                    Form.View.Height = ui.Height;
                }

                if (ui.X >= 0 && ui.Y >= 0)
                {
                    Form.View.Location = new Point(ui.X, ui.Y);
                }

                // Objects found before login may already fill the defined list, so the beep starts
                // here once the saved alert option is known.
                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled )
                {
                    Beeper.Start();
                }

                // Fills the settings list from the repository and rereads the rule cache.
                ReloadSetting();

                // Image loading has its own try, so a failure there is logged but does not skip
                // the steps below.
                try
                {
                    Assembly asm = typeof(PluginCore).Assembly;
                    // A missing resource gives a null stream, which the check below skips without
                    // an exception.
                    using (Stream stream = asm.GetManifestResourceStream("Commander.Radar.Images.RedIcon.png"))
                    {
                        if (stream != null)
                        {
                            using (var bitmap = new Bitmap(stream))
                            {
                                new ACImage(bitmap);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new XMLRepository().RecordException(ex);
                }

                // Clearing the buffer is fine because AddWorldObject only writes to PreFound while
                // Init is false.
                PreFound = null;
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (LoginComplete): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Any nonzero selection in the game disposes the pointer arrow, so it disappears once
        /// something else is picked. A selection of 0 leaves it in place.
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
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (ItemSelected): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Handles clicks in any tracker list. Column 4 removes only that row from the view; the
        /// rule and the object are unchanged, so a later create event or rescan can add it back.
        /// Clicking any other column selects the object and, if the pointer option is on, points a
        /// new red arrow at it.
        /// </summary>
        protected void TrackerList_Click(object sender, int row, int col)
        {
            try
            {
                HudList list = (HudList)sender;
                if (col == 4)
                {
                    list.RemoveRow(row);
                }
                else
                {
                    // The id comes from the hidden column 5 of the clicked row.
                    int clickedOnObjectID = int.Parse( ( ( HudStaticText )list[ row ][ 5 ] ).Text );
                    if ( Core.Actions.IsValidObject( clickedOnObjectID ) )
                    {
                        CoreManager.Current.Actions.SelectItem( clickedOnObjectID );
                        // Any earlier arrow is disposed first, so only one arrow is shown at a
                        // time.
                        if ( PointArrow != null )
                        {
                            PointArrow.Dispose();
                        }
                        if ( UsePointer )
                        {
                            PointArrow = Core.D3DService.PointToObject( clickedOnObjectID, Color.Red.ToArgb() );
                            LastSelected = clickedOnObjectID;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DB.RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (TrackerList_Click): " + ex.Message, 5);
            }
        }

        /// <summary>
        /// Column 3 of a rule row deletes that rule. The row is removed, the rule is deleted by the
        /// id in hidden column 4, the cache is reread, and Refresh drops defined rows and markers
        /// that no rule matches any more.
        /// </summary>
        protected void SettingList_Click(object sender, int row, int col)
        {
            try
            {
                if (col == 3)
                {
                    HudList hl = (HudList)sender;
                    int id = int.Parse(((HudStaticText)Form.SettingList[row][4]).Text);
                    hl.RemoveRow(row);
                    DB.DeleteEntry(id);
                    Entries = DB.GetEntries();
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (SettingList_Click): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Adds a rule from the name box, class dropdown and exact checkbox. A rule needs a name, a
        /// class other than "Any", or both. Example: name "drudge", class "Monster" and exact
        /// unchecked give a rule matching any monster whose name contains "drudge" in any case. An
        /// empty name with "Any" adds nothing.
        /// </summary>
        protected void AddCustom_Hit(object sender, System.EventArgs e)
        {
            try
            {
                Entry obj = new Entry();
                string str = Form.CustomNameTxt.Text;
                // The class is stored as the dropdown text, which is the enum name or "Any".
                // IsUserDefined compares it with the object's class name.
                string objClass = ((HudStaticText)Form.ObjClass[Form.ObjClass.Current]).Text;
                // An empty name is stored as string.Empty. IsUserDefined reads that as a
                // class-only rule.
                if (!String.IsNullOrEmpty(str) || !objClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                {
                    if (!String.IsNullOrEmpty(str))
                    {
                        obj.Name = str;
                    }
                    else
                    {
                        obj.Name = string.Empty;
                    }
                    obj.ObjectClass = objClass;
                    obj.ExactMatch = Form.ExactChk.Checked;
                    DB.AddEntry(obj);
                    Host.Actions.AddChatText("[Radar] Added: " + obj.Name + " " + obj.ObjectClass, 5);
                    // The cache is reread and the world rescanned, so existing objects that match
                    // the new rule appear at once.
                    ReloadSetting();
                    Rescan();
                }
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (AddCustom_Hit): " + ex.Message, 5);
                DB.RecordException(ex);
            }
            // These resets run after the try, so the inputs clear even when the add was skipped or
            // failed.
            Form.CustomNameTxt.Text = String.Empty;
            Form.ObjClass.Current = 0;
            Form.ExactChk.Checked = false;
        }

        /// <summary>
        /// Adds an exact rule from the selected object's name and class. The chat message appears
        /// only when AddEntry returns more than zero, while the reload and rescan run either way.
        /// </summary>
        protected void AddSelected_Hit(object sender, EventArgs e)
        {
            try
            {
                int guid = CoreManager.Current.Actions.CurrentSelection;
                if (guid != 0)
                {
                    WorldObject obj = CoreManager.Current.WorldFilter[guid];
                    Entry entry = new Entry {Name = obj.Name, ObjectClass = obj.ObjectClass.ToString(), ExactMatch = true};
                    if (DB.AddEntry(entry) > 0)
                    {
                        Host.Actions.AddChatText("[Radar] Added: " + obj.Name, 5);
                    }
                    ReloadSetting();
                    Rescan();
                }
            }
            catch (Exception ex)
            {
                Host.Actions.AddChatText("[Radar] Exception (AddSelected_Hit): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
        /// <summary>
        /// Button version of the rescan command.
        /// </summary>
        private void Rescan_Hit(object sender, System.EventArgs e)
        {
            Rescan();
            Host.Actions.AddChatText("[Radar] Rescanned", 5);
        }

        /// <summary>
        /// Button version of the reload command: reread the rules, then rescan.
        /// </summary>
        private void Reload_Hit(object sender, System.EventArgs e)
        {
            ReloadSetting();
            Rescan();
            Host.Actions.AddChatText("[Radar] Reloaded Setting", 5);
        }

        /// <summary>
        /// Runs Refresh once a second, which keeps the coordinates and distances current and prunes
        /// stale rows.
        /// </summary>
        protected void Refresher_Tick(object sender, System.EventArgs e)
        {
            Refresh();
        }
        #endregion

        #region update function
        /// <summary>
        /// Puts an object into a list without duplicating it. If its id is already in hidden column
        /// 5, the work goes to UpdateWorldObject. Otherwise a new row is inserted in name order.
        /// Defined-list inserts also report the detection, add a marker when enabled and start the
        /// beep.
        /// </summary>
        private void AddWorldObject(WorldObject obj, HudList hl)
        {
            try
            {
                bool found = false;
                HudList.HudListRowAccessor row = null;
                for (int i = 0; i < hl.RowCount; i++)
                {
                    row = hl[i];
                    HudStaticText st = (HudStaticText)row[5];

                    if (Convert.ToInt32(st.Text) == obj.Id)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    UpdateWorldObject(obj, hl);
                }
                else
                {
                    string coord = string.Empty;
                    var coordinates = obj.Coordinates();
                    // The signed coordinates become compass text with one decimal: NorthSouth
                    // -12.34 and EastWest 45.67 give "12.3S, 45.7E". N1 follows the current
                    // culture, so separators can differ between locales.
                    if (coordinates.NorthSouth >= 0)
                        coord = string.Format("{0:N1}", coordinates.NorthSouth) + "N, ";
                    else
                        coord = string.Format("{0:N1}", (coordinates.NorthSouth * -1)) + "S, ";

                    if (coordinates.EastWest >= 0)
                        coord += string.Format("{0:N1}", coordinates.EastWest) + "E";
                    else
                        coord += string.Format("{0:N1}", (coordinates.EastWest * -1)) + "W";

                    // The raw distance between the object and your character is multiplied by 240
                    // for display. For example, 0.05 becomes "12.0".
                    double distance = CoreManager.Current.WorldFilter.Distance(obj.Id, CoreManager.Current.CharacterFilter.Id);
                    distance *= 240;
                    int rowAdded = 0;
                    // The row goes before the first existing row whose trimmed name compares
                    // greater. With rows "Apple" and "Cherry", a new "Banana" goes in at index 1;
                    // if no name is greater, it goes at the end (RowCount). CompareTo is
                    // culture-aware.
                    if (hl.RowCount > 0)
                    {
                        rowAdded = hl.RowCount;
                        for (int i = 0; i < hl.RowCount; i++) 
                        {
                            row = hl[i];
                            HudStaticText st = (HudStaticText)row[1];
                            if (st.Text.Trim().CompareTo(obj.Name.Trim()) > 0) 
                            {
                                rowAdded = i;
                                break;
                            }
                        }
                    }
                    // Row layout shared with UpdateRow: 0 icon, 1 name, 2 coordinates, 3 distance,
                    // 4 the image whose click removes the row, 5 the hidden id.
                    row = hl.InsertRow(rowAdded);

                    ((HudPictureBox) row[0]).Image = obj.Icon;
                    ((HudStaticText) row[1]).Text = obj.Name;
                    ((HudStaticText) row[2]).Text = coord;
                    ((HudStaticText) row[3]).Text = string.Format("{0:N1}", distance);
                    ((HudPictureBox) row[4]).Image = 0x60011F8;
                    ((HudStaticText) row[5]).Text = obj.Id.ToString();
                    ((HudStaticText) row[5]).Visible = false;

                    // Only defined-list rows report detections, get markers and drive the alert.
                    if (hl.Equals(Form.DefinedList))
                    {
                        if (Init)
                        {
                            CoreManager.Current.Actions.AddChatText("[Radar] Detected: " + obj.Name, 5);
                        }
                        else
                        {
                            PreFound.Add("[Radar] Detected: " + obj.Name);
                        }
                        // The ContainsKey check keeps a single marker per id, even after repeated
                        // adds.
                        if (UseMarkers && !Shapes.ContainsKey(obj.Id))
                        {
                            D3DObj shape = Core.D3DService.MarkObjectWithShape(obj.Id, D3DShape.VerticalArrow, Color.LightGreen.ToArgb());
                            shape.Scale(2f);
                            shape.PBounce = 1f;
                            shape.Autoscale = false;
                            shape.HBounce = 1f;
                            shape.Visible = true;
                            Shapes.Add(obj.Id, shape);
                        }

                        if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled)
                        {
                            Beeper.Start();
                        }

                        if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                        {
                            Beeper.Stop();
                        }
                    }
                 }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (AddWorldObject): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Re-checks a row that is already listed. An object now inside a container is removed.
        /// Otherwise the object is tested against the rule for this list: if it still qualifies its
        /// row is rewritten, and if not the row is removed.
        /// </summary>
        private void UpdateWorldObject(WorldObject obj, HudList hl)
        {
            try
            {
                // A nonzero Container means the object is held in something, such as inventory, so
                // it no longer belongs in a world list.
                if (obj.Container != 0)
                {
                   RemoveWorldObject(obj.Id, hl);
                }
                else
                {
                    HudList.HudListRowAccessor row = null;                   
                    for (int i = 0; i < hl.RowCount; i++)
                    {
                        row = hl[i];
                        HudStaticText st = (HudStaticText)row[5];
                        if (Convert.ToInt32(st.Text) == obj.Id)
                        {
                            bool mapped = false;                            
                            // Each test also requires that hl is a particular list, so for a given
                            // list only its own test can set mapped.
                            if (!mapped && hl.Equals(Form.DefinedList) && IsUserDefined(obj))
                            {
                                mapped = true;
                            }
                            if (!mapped && hl.Equals(Form.MonsterList) && obj.ObjectClass == ObjectClass.Monster && obj.Behavior != 0x4000014)
                            {
                                mapped = true;
                            }
                            if (!mapped && hl.Equals(Form.CorpseList) && obj.ObjectClass == ObjectClass.Corpse)
                            {
                                mapped = true;
                            }
                            if (!mapped && hl.Equals(Form.PortalList) && obj.ObjectClass == ObjectClass.Portal)
                            {
                                mapped = true;
                            }
                            if (!mapped && hl.Equals(Form.NPCList) && obj.ObjectClass == ObjectClass.Npc)
                            {
                                mapped = true;
                            }
                            if (!mapped && hl.Equals(Form.PlayerList) && obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id)
                            {
                                mapped = true;
                            }
                            if (mapped)
                            {
                                UpdateRow(obj, row);
                            }
                            else
                            {
                                RemoveWorldObject(obj.Id, hl);
                            }
                        }                       
                    }
                }
                
                // The defined list may have gained or lost rows, so the beep is started or stopped
                // to match.
                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled)
                {
                    Beeper.Start();
                }

                if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                {
                    Beeper.Stop();
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (UpdateWorldObject): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Removes every row whose hidden id equals id, so duplicates go too. Walking backward
        /// keeps the indices of unvisited rows unchanged as rows are removed. Removing the last
        /// defined row stops the beep.
        /// </summary>
        private void RemoveWorldObject(int id, HudList hl)
        {
            try
            {
                HudList.HudListRowAccessor row = null;
                for (int i = hl.RowCount-1; i >= 0; i--)
                {
                    row = hl[i];
                    HudStaticText st = (HudStaticText)row[5];

                    if (Convert.ToInt32(st.Text) == id)
                    {
                        hl.RemoveRow(i);      
                    }
                }

                if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                {
                    Beeper.Stop();
                }

            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (RemoveWorldObject): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Rewrites all six cells of an existing row from the object's current state, using the
        /// same formatting and distance scaling as AddWorldObject.
        /// </summary>
        private void UpdateRow(WorldObject obj, HudList.HudListRowAccessor row)
        {
            try
            {
                string coord = string.Empty;
                var coordinates = obj.Coordinates();
                if (coordinates.NorthSouth >= 0)
                    coord = string.Format("{0:N1}", coordinates.NorthSouth) + "N, ";
                else
                    coord = string.Format("{0:N1}", (coordinates.NorthSouth * -1)) + "S, ";

                if (coordinates.EastWest >= 0)
                    coord += string.Format("{0:N1}", coordinates.EastWest) + "E";
                else
                    coord += string.Format("{0:N1}", (coordinates.EastWest * -1)) + "W";

                double distance = CoreManager.Current.WorldFilter.Distance(obj.Id, CoreManager.Current.CharacterFilter.Id);
                distance *= 240;
                ((HudPictureBox)row[0]).Image = obj.Icon;
                ((HudStaticText)row[1]).Text = obj.Name;
                ((HudStaticText)row[2]).Text = coord;
                ((HudStaticText)row[3]).Text = string.Format("{0:N1}", distance);
                ((HudPictureBox)row[4]).Image = 0x60011F8;
                ((HudStaticText)row[5]).Text = obj.Id.ToString();
                ((HudStaticText)row[5]).Visible = false;
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (UpdateRow): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
        #endregion

        #region private helper functions
        /// <summary>
        /// Tells whether an object matches any cached rule; the first match ends the loop. A named
        /// exact rule needs an ordinal, case-sensitive name match. A named non-exact rule needs a
        /// lowercase substring match. Either kind also needs the class unless the class is empty or
        /// "Any". A rule without a name matches on class alone, and a rule with no name and class
        /// "Any" matches nothing.
        /// </summary>
        private bool IsUserDefined(WorldObject obj)
        {
            bool found = false;

            // don't show inventory items
            if (obj.Container != 0)
            {
                // Objects in a container never match a rule.
                return false;
            }

            try
            {
                foreach (Entry entry in Entries)
                {
                    if (!String.IsNullOrEmpty(entry.Name))
                    {
                        if (entry.ExactMatch)
                        {
                            if (String.IsNullOrEmpty(entry.ObjectClass) || entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                            {
                                // String.Equals here is ordinal and case-sensitive, so "Drudge"
                                // does not equal "drudge".
                                found = obj.Name.Equals(entry.Name);
                            }
                            else
                            {
                                // The class is compared with the enum's ToString,
                                // case-sensitively. Stored classes have to be spelled exactly like
                                // the enum names, as the dropdown and AddSelected_Hit produce
                                // them.
                                found = obj.Name.Equals(entry.Name) && obj.ObjectClass.ToString() == entry.ObjectClass;
                            }
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(entry.ObjectClass) || entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both sides are lowercased with the current culture, so "Drudge
                                // Skulker" contains "drudge".
                                found = obj.Name.ToLower().Contains(entry.Name.ToLower());
                            }
                            else
                            {
                                found = obj.Name.ToLower().Contains(entry.Name.ToLower()) && obj.ObjectClass.ToString() == entry.ObjectClass;
                            }
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(entry.ObjectClass) && !entry.ObjectClass.Equals("Any", StringComparison.OrdinalIgnoreCase))
                        {
                            found = obj.ObjectClass.ToString() == entry.ObjectClass;
                        }
                    }
                    // found stays false on every pass until a rule matches, so a rule that matches
                    // nothing cannot carry a stale true forward.
                    if (found) break;
                }

            }
            catch(Exception ex)
            {
                // On an exception the result is whatever found held when the exception occurred.
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (IsUserDefined): " + ex.Message, 5);
                DB.RecordException(ex);
            }
            return found;            
        }

        /// <summary>
        /// Rereads the rules into the Entries cache and rebuilds the settings list from them.
        /// Tracker lists are not touched, so callers that want the new rules applied to current
        /// objects run Rescan or Refresh afterwards.
        /// </summary>
        private void ReloadSetting()
        {
            try
            {
                Form.SettingList.ClearRows();
                Entries = DB.GetEntries();
                foreach(Entry entry in Entries){
                    // Rule row layout: 0 name or "Any", 1 class or "Any", 2 "E" for exact, 3 the
                    // image whose click deletes the rule, 4 the hidden rule ID read by
                    // SettingList_Click.
                    HudList.HudListRowAccessor row = Form.SettingList.AddRow();
                    ((HudStaticText)row[0]).Text = String.IsNullOrEmpty(entry.Name) ? "Any" : entry.Name;
                    ((HudStaticText)row[1]).Text = String.IsNullOrEmpty(entry.ObjectClass) ? "Any" : entry.ObjectClass;
                    ((HudStaticText)row[2]).Text = entry.ExactMatch ? "E" : string.Empty;
                    ((HudPictureBox)row[3]).Image = 0x60011F8;
                    ((HudStaticText)row[4]).Text = entry.ID.ToString();
                    ((HudStaticText)row[4]).Visible = false;
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (ReloadSettings): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Periodic pass over all six lists. A row whose object is still valid and still qualifies
        /// for its list gets fresh cell values, and any other row is removed, along with its marker
        /// for defined rows. Then stale markers and the arrow are disposed and the beep is matched
        /// to the defined list.
        /// </summary>
        private void Refresh()
        {
            try
            {
                HudList.HudListRowAccessor row = null;
                // Walking from the last row down keeps the indices of rows not yet visited valid
                // after RemoveRow.
                for (int i = Form.DefinedList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.DefinedList[i];
                    HudStaticText st = (HudStaticText)row[5];
                    int id = Convert.ToInt32(st.Text);
                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];
                        if (IsUserDefined(obj))
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }                        
                    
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
                    HudStaticText st = (HudStaticText)row[5];
                    int id = Convert.ToInt32(st.Text);
                    if (Core.Actions.IsValidObject(id))
                    {
                        WorldObject obj = Core.WorldFilter[id];
                        if (obj.ObjectClass == ObjectClass.Monster && obj.Behavior != 0x4000014)
                        {
                            UpdateRow(obj, row);
                            remove = false;
                        }
                    }
                    if (remove)
                    {
                        Form.MonsterList.RemoveRow(i);
                    }
                }

                for (int i = Form.CorpseList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.CorpseList[i];
                    HudStaticText st = (HudStaticText)row[5];
                    int id = Convert.ToInt32(st.Text);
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
                    {
                        Form.CorpseList.RemoveRow(i);
                    }
                }

                for (int i = Form.PortalList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.PortalList[i];
                    HudStaticText st = ( HudStaticText )row[5];
                    int id = Convert.ToInt32(st.Text);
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
                    {
                        Form.PortalList.RemoveRow(i);
                    }
                }

                for (int i = Form.NPCList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.NPCList[i];
                    HudStaticText st = ( HudStaticText )row[5];
                    int id = Convert.ToInt32(st.Text);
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
                    {
                        Form.NPCList.RemoveRow(i);
                    }
                }

                for (int i = Form.PlayerList.RowCount - 1; i >= 0; i--)
                {
                    bool remove = true;
                    row = Form.PlayerList[i];
                    HudStaticText st = ( HudStaticText )row[5];
                    int id = Convert.ToInt32(st.Text);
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
                    {
                        Form.PlayerList.RemoveRow(i);
                    }
                }
                
                // The keys are copied before any removal, because the dictionary cannot change
                // while its Keys are enumerated.
                List<int> keys = new List<int>();
                foreach (int key in Shapes.Keys)
                {
                    keys.Add(key);
                }
                foreach (int key in keys)
                {
                    // A marker goes when its object is no longer valid or no longer matches a
                    // rule, including after a rule is deleted.
                    if (!Core.Actions.IsValidObject(key) || !IsUserDefined(Core.WorldFilter[key])){
                        Shapes[key].Dispose();
                        Shapes.Remove(key);
                    }
                }
                
                // The arrow is dropped once the object it points at no longer resolves.
                if (LastSelected != 0 && !Core.Actions.IsValidObject(LastSelected))
                {
                    PointArrow.Dispose();
                    PointArrow = null;
                    LastSelected = 0;
                }

                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled)
                {
                    Beeper.Start();
                }

                if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                {
                    Beeper.Stop();
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (Refresh): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }

        /// <summary>
        /// Runs every object the world filter knows through the same sorting as
        /// WorldFilter_CreateObject. AddWorldObject looks up the hidden id first, so objects
        /// already listed are updated in place and not added twice. Rows whose objects no longer
        /// qualify are left for Refresh to remove.
        /// </summary>
        private void Rescan()
        {
            try
            {
                WorldObjectCollection objs = Core.WorldFilter.GetAll();
                foreach(WorldObject obj in objs){
                    if (IsUserDefined(obj))
                    {
                        AddWorldObject(obj, Form.DefinedList);
                    }

                    if (obj.ObjectClass == ObjectClass.Monster && obj.Behavior != 0x4000014)
                    {
                        AddWorldObject(obj, Form.MonsterList);
                    }

                    if (obj.ObjectClass == ObjectClass.Corpse)
                    {
                        AddWorldObject(obj, Form.CorpseList);
                    }

                    if (obj.ObjectClass == ObjectClass.Portal)
                    {
                        AddWorldObject(obj, Form.PortalList);
                    }

                    if (obj.ObjectClass == ObjectClass.Npc)
                    {
                        AddWorldObject(obj, Form.NPCList);
                    }

                    if (obj.ObjectClass == ObjectClass.Player && obj.Id != Core.CharacterFilter.Id)
                    {
                        AddWorldObject(obj, Form.PlayerList);
                    }

                }

                // The beep is matched to the defined list once after the whole pass, not once per
                // object.
                if (Form.DefinedList.RowCount > 0 && UseAlerts && !Beeper.Enabled)
                {
                    Beeper.Start();
                }

                if (Form.DefinedList.RowCount == 0 && Beeper.Enabled)
                {
                    Beeper.Stop();
                }
            }
            catch(Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception (Rescan): " + ex.Message, 5);
                DB.RecordException(ex);
            }
        }
        #endregion
    }
}
