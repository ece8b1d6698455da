/*
 * Drives the Commander.Radar plugin through a Session the way a player would, one fact per job.
 * Each test creates, moves, releases and destroys world objects, types /radar chat commands,
 * presses buttons, ticks check boxes and clicks list cells. It then reads back chat lines, list
 * cells, markers, saved repository records and written files. AssertWindow and the control-name
 * tables are shared with the IxroTro tests, which build the same window. Tests that seed the
 * repository do so before the session opens, so the plugin finds those records at start; the rest
 * call Login first, since C2 shows that detection lines wait for it.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Commander.Radar.Data;
using Commander.Radar.Views;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService.Controls;
using Xunit;

namespace Radar.Tests
{
    /// <summary>
    /// One test a job of Commander.Radar (C1 to C19), driven as a user does.
    /// </summary>
    public class CommanderJobTests
    {
        /// <summary>
        /// The six object lists share one column layout. In these tests column 1 holds the name and
        /// selects on click, 2 the coordinates, 3 the distance, 4 a remove icon, and 5 the object
        /// id as a hidden cell.
        /// </summary>
        public static readonly string[] Lists = { "DefinedList", "MonsterList", "CorpseList", "PortalList", "NPCList", "PlayerList" };

        /// <summary>
        /// Every control that a MainView.cs looks up (IxroTro's has no Beeper).
        /// </summary>
        public static readonly string[] ViewControls = Lists.Concat(new[] { "Wrapper", "Tabs", "DefinedLayout", "MonsterLayout", "CorpseLayout", "PortalLayout", "NPCLayout", "PlayerLayout", "SettingLayout", "SettingList", "ObjClassLbl", "ObjClass", "CustomNameTxtLbl", "CustomNameTxt", "ExactChk", "AddSelected", "AddCustom", "Rescan", "Reload", "Mark", "Pointer", "Note" }).ToArray();

        /// <summary>
        /// Checks what both plugins' windows must share: the title, an icon, every named control,
        /// the column kinds of all seven lists, and a class combo of six entries starting with Any.
        /// Beeper is kept out of ViewControls so the IxroTro window passes; C1 checks it on its
        /// own.
        /// </summary>
        internal static void AssertWindow(Session s, string title)
        {
            Assert.Equal(title, s.View.Title);
            Assert.NotNull(s.View.Icon);
            Assert.All(ViewControls, name => Assert.NotNull(s.View.Controls[name]));
            foreach (string list in Lists)
                Assert.Equal(new[] { "IconColumn", "TextColumn", "TextColumn", "TextColumn", "IconColumn", "TextColumn" }, s.List(list).Columns);
            // SettingList has one column fewer: the name, class and exact flag as text, a delete
            // icon in column 3, and the rule id in column 4.
            Assert.Equal(new[] { "TextColumn", "TextColumn", "TextColumn", "IconColumn", "TextColumn" }, s.List("SettingList").Columns);
            HudCombo combo = s.Control<HudCombo>("ObjClass");
            Assert.Equal("Any", ((HudStaticText)combo[0]).Text);
            Assert.Equal(6, combo.Count);
        }

        /// <summary>
        /// Reads the plugin's private Beeper timer by reflection. A missing timer counts as not
        /// alerting, so the check also holds before alerts were ever switched on.
        /// </summary>
        private static bool Alerting(Session s)
        {
            Timer beeper = s.Field<Timer>("Beeper");
            return beeper != null && beeper.Enabled;
        }

        [Fact]
        public void C1_Open_BuildsTheWindowWithSortedClasses()
        {
            using (Session s = Session.Commander())
            {
                AssertWindow(s, "Commander.Radar v1.0");
                Assert.NotNull(s.View.Controls["Beeper"]);
                // The classes after Any are expected in alphabetical order.
                HudCombo combo = s.Control<HudCombo>("ObjClass");
                Assert.Equal(new[] { "Any", "Corpse", "Monster", "Npc", "Player", "Portal" }, Enumerable.Range(0, combo.Count).Select(i => ((HudStaticText)combo[i]).Text));
            }
        }

        [Fact]
        public void C2_Login_GreetsFlushesDetectionsAndRestoresThisCharactersSettings()
        {
            // The repository is written before the plugin starts. Records for two characters are
            // saved, so the test shows that only the logged-in character's record is applied.
            Session.Reset();
            XMLRepository db = new XMLRepository();
            db.AddEntry(new Entry { Name = "drudge", ObjectClass = "Any" });
            db.SaveUI(new UI { ServerName = "Frostfell", PlayerName = "Bob", Width = 400, Height = 350, X = 10, Y = 20, UsePointer = true, UseMarkers = false, UseAlerts = true });
            db.SaveUI(new UI { ServerName = "Frostfell", PlayerName = "Ann", Width = 500, Height = 500, UseMarkers = true });
            using (Session s = Session.Commander(false))
            {
                // An object seen before login gives no chat line yet. Login then prints the
                // greeting first and the queued detection after it.
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                Assert.DoesNotContain("Detected", s.Chat);
                s.Login();
                Assert.Equal(new[] { "[Radar] Plugin Initialized", "[Radar] Detected: Drudge Skulker" }, s.ChatLines);
                Assert.True(s.Control<HudCheckBox>("Pointer").Checked);
                Assert.False(s.Control<HudCheckBox>("Mark").Checked);
                Assert.True(s.Control<HudCheckBox>("Beeper").Checked);
                // The size and position come from the record with Width 400, the character the
                // session logs in as, not from the other record with 500.
                Assert.Equal(new Size(400, 350), new Size(s.View.Width, s.View.Height));
                Assert.Equal(new Point(10, 20), s.View.Location);
                Assert.Equal("drudge", s.Cell("SettingList", 0, 0));
                // Reading the record again shows that applying it at login kept the same values
                // and did not write defaults over them.
                UI saved = db.GetUI("Frostfell", "Bob");
                Assert.True(saved.UsePointer && saved.UseAlerts && !saved.UseMarkers && saved.Width == 400);
            }
        }

        [Fact]
        public void C3_Track_ListsSortedWithCoordinatesAndDistanceAndRemovesOnReleaseOrDestroy()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                // The rule cow makes the Cow object appear in DefinedList as well as in its class
                // list.
                s.AddRule("cow");
                s.Create(10, ObjectClass.Monster, "Zombie", -12.34, 45.67);
                s.Create(11, ObjectClass.Monster, "Bat", 0.03, 0.04);
                s.Create(12, ObjectClass.Monster, "Cow");
                s.Create(13, ObjectClass.Portal, "Portal to Town");
                // Rows are sorted by name, so Bat, Cow and Zombie come out in that order whatever
                // their creation order.
                Assert.Equal(new[] { "Bat", "Cow", "Zombie" }, s.Names("MonsterList"));
                Assert.Equal(new[] { "Cow" }, s.Names("DefinedList"));
                Assert.Equal(new[] { "Portal to Town" }, s.Names("PortalList"));
                // Row 2 is Zombie. A north of -12.34 is shown as 12.3S and an east of 45.67 as
                // 45.7E, each with one decimal.
                Assert.Equal("12.3S, 45.7E", s.Cell("MonsterList", 2, 2));
                // Bat's 0.03 and 0.04 both round to 0.0, which is shown with N and E.
                Assert.Equal("0.0N, 0.0E", s.Cell("MonsterList", 0, 2));
                Assert.Equal("12.0", s.Cell("MonsterList", 0, 3));
                // Column 5 holds Cow's id 12 as text, but the cell is hidden.
                Assert.Equal("12", s.Cell("MonsterList", 1, 5));
                Assert.False(s.List("MonsterList")[1][5].Visible);

                // Release and Destroy are each followed. The released Cow also leaves DefinedList.
                s.Core.WorldFilter.Release(12);
                s.Core.Destroy(11);
                Assert.Equal(new[] { "Zombie" }, s.Names("MonsterList"));
                Assert.Empty(s.Names("DefinedList"));
            }
        }

        [Fact]
        public void C4_Detect_AnnouncesMarksAndBeepsWhileTheDefinedListHasRows()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                // Marks and alerts are switched on before the rule exists, so the first detection
                // both marks the object and starts the beeper.
                s.Control<HudCheckBox>("Mark").Checked = true;
                s.Control<HudCheckBox>("Beeper").Checked = true;
                s.AddRule("drudge");
                // While DefinedList has no rows, the beeper stays off.
                Assert.False(Alerting(s));
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                Assert.Contains("[Radar] Detected: Drudge Skulker", s.ChatLines);
                Assert.Equal(new[] { 100 }, s.Markers());
                Assert.True(Alerting(s));
                s.Wait(1100);

                // A second match arrives, then both matches are removed, one by release and one by
                // destroy. The beeper stops only once DefinedList is empty and no marker is left.
                s.Create(101, ObjectClass.Monster, "Drudge Two");
                s.Core.WorldFilter.Release(100);
                s.Core.Destroy(101);
                Assert.Empty(s.Markers());
                Assert.False(Alerting(s));
            }
        }

        [Fact]
        public void C5_Refresh_RewritesRowsFromTheWorldAndDropsThoseThatNoLongerQualify()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.AddRule("drudge");
                WorldObject a = s.Create(100, ObjectClass.Monster, "Drudge A");
                WorldObject b = s.Create(101, ObjectClass.Monster, "Drudge B");
                s.Create(102, ObjectClass.Npc, "Crier");
                // The NPC is moved after it was listed, so its row keeps the old place until a
                // refresh.
                s.Core.WorldFilter.Move(102, 0.05, 0);
                Assert.True(s.Core.Say("/radar Refresh"));
                Assert.Contains("[Radar] Refreshed", s.ChatLines);
                // After Refresh rewrites the row, 0.05 north is shown rounded to 0.1N.
                Assert.Equal("0.1N, 0.0E", s.Cell("NPCList", 0, 2));
                Assert.Equal("12.0", s.Cell("NPCList", 0, 3));

                // Putting both drudges in a container means they no longer qualify, so the next
                // Refresh removes their rows.
                a.Container = 5;
                b.Container = 5;
                s.Core.Say("/radar Refresh");
                Assert.Empty(s.Names("DefinedList"));

                // No command is sent this time. The move must show up through the plugin's own
                // timer within 1.3 seconds.
                s.Core.WorldFilter.Move(102, -0.1, -0.2);
                s.Wait(1300);
                Assert.Equal("0.1S, 0.2W", s.Cell("NPCList", 0, 2));
            }
        }

        [Fact]
        public void C6_Rescan_ListsEveryKnownObjectAgainWithoutDuplicates()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Create(11, ObjectClass.Monster, "Cow");
                // Clicking column 4 removes Bat from the list only; the object is still known to
                // the world.
                s.List("MonsterList").ClickCell(0, 4);
                Assert.Equal(new[] { "Cow" }, s.Names("MonsterList"));
                Assert.True(s.Core.Say("/radar Rescan"));
                // The chat command and the button each rescan. Bat comes back, and Cow, which was
                // still listed, is not added twice.
                s.Control<HudButton>("Rescan").Press();
                Assert.Equal(new[] { "Bat", "Cow" }, s.Names("MonsterList"));
                Assert.Equal(2, s.ChatLines.Count(l => l == "[Radar] Rescanned"));
            }
        }

        [Fact]
        public void C7_Reload_RereadsTheRulesAndRescans()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Create(11, ObjectClass.Npc, "Crier");
                // A separate repository writes the rule to disk while the plugin runs, so only a
                // reload can pick it up.
                new XMLRepository().AddEntry(new Entry { Name = "bat" });
                Assert.True(s.Core.Say("/radar Reload"));
                Assert.Equal(new[] { "Bat" }, s.Names("DefinedList"));
                // Reload shows the reread rule in SettingList and rescans, so the Bat that already
                // exists joins DefinedList.
                Assert.Equal("bat", s.Cell("SettingList", 0, 0));

                new XMLRepository().AddEntry(new Entry { Name = "crier" });
                s.Control<HudButton>("Reload").Press();
                Assert.Equal(new[] { "Bat", "Crier" }, s.Names("DefinedList"));
                Assert.Contains("[Radar] Reloaded Setting", s.ChatLines);
            }
        }

        [Fact]
        public void C8_Dump_WritesTheSelectedObjectToChatAndFile()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                // With nothing selected, Dump only reports an error.
                Assert.True(s.Core.Say("/radar Dump"));
                Assert.Contains("[Radar] Error: No object selected", s.ChatLines);

                WorldObject obj = s.Create(100, ObjectClass.Monster, "Drudge Skulker", 1.5, -2);
                // A long property and a string property are set, so the dump lists each of them as
                // Key: key, value.
                obj.Longs[5] = 10;
                obj.Strings[1] = "hello";
                s.Core.Actions.SelectItem(100);
                s.Core.Say("/radar Dump");
                Assert.Contains("[Radar] Name: Drudge Skulker", s.ChatLines);
                Assert.Contains("[Radar] Key: 5, 10", s.ChatLines);
                Assert.Contains("[Radar] Key: 1, hello", s.ChatLines);
                // Exactly one Dump file must exist. It is written as XML and holds the name and
                // the 1.5 north coordinate.
                string dump = File.ReadAllText(Assert.Single(Session.Files("Dump")));
                Assert.Contains("<Name>Drudge Skulker</Name>", dump);
                Assert.Contains("<NorthSouth>1.5</NorthSouth>", dump);
            }
        }

        [Fact]
        public void C9_Help_ListsTheCommandsAndEatsOnlyHandledLines()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                Assert.True(s.Core.Say("/radar Help"));
                // The prefix is matched without regard to case, and commands is a second word for
                // help.
                Assert.True(s.Core.Say("/RADAR commands"));
                Assert.Equal(2, s.ChatLines.Count(l => l == "[Radar] *** Help : Commands ***"));
                Assert.Contains("[Radar] /radar Dump - Dump currently selected object info to chat window and XML file", s.ChatLines);
                // Extra words make the line unhandled, so Say returns false and the line is not
                // eaten.
                Assert.False(s.Core.Say("/radar Help me"));
            }
        }

        [Fact]
        public void C10_AddRule_SavesShowsAndRescansAndResetsTheInputs()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                s.Create(101, ObjectClass.Npc, "Drudge Skulker");
                // Both objects are named Drudge Skulker, but the Monster class limits the rule to
                // id 100.
                s.AddRule("Drudge Skulker", "Monster", true);
                // These are columns 0, 1, 2 and 4 of the rule row: the name, the class, E for an
                // exact match, and id 1 as the first id.
                Assert.Equal(new[] { "Drudge Skulker", "Monster", "E", "1" }, new[] { 0, 1, 2, 4 }.Select(c => s.Cell("SettingList", 0, c)));
                Assert.Equal("100", s.Cell("DefinedList", 0, 5));
                Assert.Contains("<ObjectClass>Monster</ObjectClass>", s.SettingFile);
                // After a rule is added, the name box, the class combo and the exact box are all
                // reset.
                Assert.Equal("", s.Control<HudTextBox>("CustomNameTxt").Text);
                Assert.Equal(0, s.Control<HudCombo>("ObjClass").Current);
                Assert.False(s.Control<HudCheckBox>("ExactChk").Checked);

                // A rule with no name and class Any is not added, yet the exact box is still
                // cleared.
                s.AddRule("", "Any", true);
                Assert.Equal(1, s.List("SettingList").RowCount);
                Assert.False(s.Control<HudCheckBox>("ExactChk").Checked);
            }
        }

        [Fact]
        public void C11_AddSelected_SavesAnExactRuleForTheSelection()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(100, ObjectClass.Npc, "Crier");
                s.Core.Actions.SelectItem(100);
                // AddSelected takes the selected object's name and class and saves the rule with
                // exact match set.
                s.Control<HudButton>("AddSelected").Press();
                Assert.Contains("[Radar] Added: Crier", s.ChatLines);
                Assert.Equal(new[] { "Crier", "Npc", "E" }, new[] { 0, 1, 2 }.Select(c => s.Cell("SettingList", 0, c)));
                Assert.Equal(new[] { "Crier" }, s.Names("DefinedList"));
                Assert.Contains("<ExactMatch>True</ExactMatch>", s.SettingFile);
            }
        }

        [Fact]
        public void C12_DeleteRule_RemovesItAndDropsObjectsThatNoLongerMatch()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Control<HudCheckBox>("Mark").Checked = true;
                s.AddRule("drudge");
                s.AddRule("", "Npc");
                s.Create(100, ObjectClass.Monster, "Drudge A");
                s.Create(101, ObjectClass.Monster, "Drudge B");
                s.Create(102, ObjectClass.Npc, "Crier");
                // DefinedList is sorted by name, so row 1 is Drudge A. Removing that row leaves
                // Drudge B, which still matches the drudge rule.
                s.List("DefinedList").ClickCell(1, 4);
                // Row 1 of SettingList is the drudge rule, since the Npc rule is the one that
                // remains. Deleting it drops Drudge B and its marker, leaving only Crier, which
                // the Npc rule still matches.
                s.List("SettingList").ClickCell(1, 3);
                Assert.Equal(new[] { "Npc" }, s.Names("SettingList"));
                Assert.DoesNotContain("drudge", s.SettingFile);
                Assert.Equal(new[] { "Crier" }, s.Names("DefinedList"));
                Assert.Equal(new[] { 102 }, s.Markers());
            }
        }

        [Fact]
        public void C13_Pick_SelectsAndPointsOrRemovesOnlyThatRow()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.AddRule("bat");
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Control<HudCheckBox>("Pointer").Checked = true;
                // Clicking the name cell selects the object and, with Pointer on, draws an arrow
                // at it.
                s.List("MonsterList").ClickCell(0, 1);
                Assert.Equal(10, s.Core.Actions.CurrentSelection);
                Assert.Equal(new[] { 10 }, s.Markers("arrow"));

                // The remove click acts on MonsterList only; Bat stays in DefinedList.
                s.List("MonsterList").ClickCell(0, 4);
                Assert.Empty(s.Names("MonsterList"));
                Assert.Equal(new[] { "Bat" }, s.Names("DefinedList"));
            }
        }

        [Fact]
        public void C14_Toggles_ActAndAreSavedForThisCharacter()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.AddRule("bat");
                s.Create(10, ObjectClass.Monster, "Bat");
                HudCheckBox pointer = s.Control<HudCheckBox>("Pointer"), mark = s.Control<HudCheckBox>("Mark"), alerts = s.Control<HudCheckBox>("Beeper");
                pointer.Checked = true;
                // The click draws an arrow, and unticking Pointer then removes it.
                s.List("DefinedList").ClickCell(0, 1);
                pointer.Checked = false;
                Assert.Empty(s.Markers("arrow"));
                mark.Checked = true;
                Assert.Equal(new[] { 10 }, s.Markers());
                alerts.Checked = true;
                Assert.True(Alerting(s));
                // Each tick is saved for this character at once, without an unload.
                UI saved = new XMLRepository().GetUI("Frostfell", "Bob");
                Assert.True(!saved.UsePointer && saved.UseMarkers && saved.UseAlerts);

                mark.Checked = false;
                alerts.Checked = false;
                Assert.Empty(s.Markers());
                Assert.False(Alerting(s));
                saved = new XMLRepository().GetUI("Frostfell", "Bob");
                Assert.False(saved.UseMarkers || saved.UseAlerts);
            }
        }

        [Fact]
        public void C15_Window_LaysOutAgainAndSavesSizeAndPosition()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.View.Width = 500;
                s.View.Height = 400;
                s.View.Location = new Point(30, 40);
                HudFixedLayout layout = s.Control<HudFixedLayout>("SettingLayout");
                // At 400 high, the AddCustom button sits at y 325, 75 above the bottom.
                // SettingList gets 400 - 150 = 250, just as I1's 350 gives 200.
                Assert.Equal(new Rectangle(82, 325, 75, 20), layout.GetControlRect(s.View.Controls["AddCustom"]));
                Assert.Equal(new Rectangle(0, 0, 500, 250), layout.GetControlRect(s.View.Controls["SettingList"]));
                // The name column of MonsterList is 310 wide at a view width of 500.
                Assert.Equal(310, s.List("MonsterList").ColumnWidths[1]);
                UI saved = new XMLRepository().GetUI("Frostfell", "Bob");
                Assert.Equal(new[] { 500, 400, 30, 40 }, new[] { saved.Width, saved.Height, saved.X, saved.Y });

                // A view opened with a saved size is laid out for it at once.
                PluginHost host = (PluginHost)typeof(PluginBase).GetProperty("Host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Plugin);
                // The restored view must already be laid out for the record's size when it is
                // built, before any Resize is raised.
                using (MainView restored = new MainView(host, new XMLRepository(), saved))
                    Assert.Equal(new Rectangle(0, 0, 500, 250), ((HudFixedLayout)restored.View.Controls["SettingLayout"]).GetControlRect(restored.SettingList));
            }
        }

        [Fact]
        public void C16_CorpseOpened_TurnsItsNameRed()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(20, ObjectClass.Corpse, "Corpse of Bat");
                s.Create(21, ObjectClass.Corpse, "Corpse of Cow");
                // Opening a corpse colours only its own name cell red.
                s.Core.OpenContainer(21);
                Assert.Equal(Color.Red, ((HudStaticText)s.List("CorpseList")[1][1]).TextColor);
                Assert.NotEqual(Color.Red, ((HudStaticText)s.List("CorpseList")[0][1]).TextColor);
            }
        }

        [Fact]
        public void C17_Selection_OfAnotherObjectDropsTheArrow()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Create(11, ObjectClass.Monster, "Cow");
                s.Control<HudCheckBox>("Pointer").Checked = true;
                // Column 2 also selects. Selecting Cow through the game's actions then removes
                // Bat's arrow.
                s.List("MonsterList").ClickCell(0, 2);
                Assert.Equal(new[] { 10 }, s.Markers("arrow"));
                s.Core.Actions.SelectItem(11);
                Assert.Empty(s.Markers("arrow"));
            }
        }

        [Fact]
        public void C18_Shutdown_StopsTimersRemovesHandlersAndDisposesTheWindow()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.AddRule("bat");
                s.Control<HudCheckBox>("Mark").Checked = true;
                s.Control<HudCheckBox>("Pointer").Checked = true;
                s.Create(10, ObjectClass.Monster, "Bat");
                s.List("DefinedList").ClickCell(0, 1);
                // The Refresher timer is taken before unload so it can still be checked
                // afterwards.
                Timer refresher = s.Field<Timer>("Refresher");
                s.Unload();
                Assert.False(refresher.Enabled);
                // After unload all markers and arrows are gone, the view is disposed and out of
                // OpenViews, and chat commands are no longer handled.
                Assert.Empty(s.Core.D3DService.Shown);
                Assert.DoesNotContain(s.View, VirindiViewService.HudView.OpenViews);
                Assert.False(s.Core.Say("/radar Help"));
                // Events that arrive after unload must not reach the plugin's handlers and raise
                // an exception.
                s.Create(10, ObjectClass.Monster, "Bat");
                Assert.DoesNotContain("Exception", s.Chat);
            }
        }

        [Fact]
        public void C19_Errors_AreWrittenToChatAndAnExceptionFile()
        {
            using (Session s = Session.Commander())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Core.Actions.SelectItem(10);
                // The selection is kept while its object is released, so Dump fails. The error
                // goes to chat and to a single Exception file.
                s.Core.WorldFilter.Release(10);
                s.Core.Say("/radar Dump");
                Assert.Contains(s.ChatLines, l => l.StartsWith("[Radar] Exception: "));
                Assert.Contains("<Message>", File.ReadAllText(Assert.Single(Session.Files("Exception"))));
            }
        }
    }
}
