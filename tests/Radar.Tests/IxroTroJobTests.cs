/*
 * Drives the IxroTro plugin through the same Session helpers as the Commander tests, job by job,
 * and checks what the player sees and what is saved. IxroTro keeps a single Settings record for
 * the whole plugin, holding the rules with their ids, the toggles and the window's place. Save
 * seeds that record before a session opens, and Saved reads it back. Its chat commands start with
 * !, and its lists keep creation order where Commander sorts them. Several tests unload the
 * session before they check the saved record.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Decal.Adapter.Wrappers;
using IxroTro.Data;
using VirindiViewService.Controls;
using Xunit;

namespace Radar.Tests
{
    /// <summary>
    /// One test a job of IxroTro (I1 to I17), driven as a user does.
    /// </summary>
    public class IxroTroJobTests
    {
        /// <summary>
        /// Resets the session's files, then writes the record before the plugin is created, so the
        /// plugin reads it at start.
        /// </summary>
        private static void Save(Settings settings)
        {
            Session.Reset();
            new XMLRepository().SaveSetting(settings);
        }

        private static Settings Saved()
        {
            return new XMLRepository().GetSetting();
        }

        [Fact]
        public void I1_Open_BuildsTheWindowFromTheViewAndTheSettings()
        {
            // The size, the place and both toggles come from the record. At 350 high, SettingList
            // is 350 - 150 = 200 tall.
            Save(new Settings { Width = 400, Height = 350, X = 10, Y = 20, Pointer = true, Markers = true });
            using (Session s = Session.IxroTro(false))
            {
                CommanderJobTests.AssertWindow(s, "IxroTro v1.0");
                Assert.Equal(new Rectangle(10, 20, 400, 350), new Rectangle(s.View.Location, new Size(s.View.Width, s.View.Height)));
                Assert.Equal(new Rectangle(0, 0, 400, 200), s.Control<HudFixedLayout>("SettingLayout").GetControlRect(s.View.Controls["SettingList"]));
                Assert.True(s.Control<HudCheckBox>("Pointer").Checked);
                Assert.True(s.Control<HudCheckBox>("Mark").Checked);
            }
        }

        [Fact]
        public void I2_Login_GreetsAndFlushesQueuedDetections()
        {
            Settings settings = new Settings();
            // The drudge rule is saved before start, so the object created below matches it while
            // the player is still logged out.
            settings.Entries.Add(new Entry { ID = 1, Name = "drudge" });
            Save(settings);
            using (Session s = Session.IxroTro(false))
            {
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                Assert.DoesNotContain("Detected", s.Chat);
                s.Login();
                // Lines without the [Radar] prefix are left out of the comparison.
                Assert.Equal(new[] { "[Radar] Plugin Initialized", "[Radar] Detected: Drudge Skulker" }, s.ChatLines.Where(l => l.StartsWith("[Radar]")));
            }
        }

        [Fact]
        public void I3_Track_AppendsRowsWithCoordinatesAndDistanceAndRemovesOnReleaseOrDestroy()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.AddRule("cow");
                s.Create(10, ObjectClass.Monster, "Zombie", -12.34, 45.67);
                s.Create(11, ObjectClass.Monster, "Bat", 0.3, 0.4);
                s.Create(12, ObjectClass.Monster, "Cow");
                s.Create(13, ObjectClass.Player, "Ann");
                // Rows keep creation order (Zombie, Bat, Cow), and the Player class has a list of
                // its own.
                Assert.Equal(new[] { "Zombie", "Bat", "Cow" }, s.Names("MonsterList"));
                Assert.Equal(new[] { "Cow" }, s.Names("DefinedList"));
                Assert.Equal(new[] { "Ann" }, s.Names("PlayerList"));
                // A north of -12.34 and an east of 45.67 give 12.3S and 45.7E, each with one
                // decimal.
                Assert.Equal("12.3S, 45.7E", s.Cell("MonsterList", 0, 2));
                Assert.Equal("0.5", s.Cell("MonsterList", 1, 3));

                s.Core.WorldFilter.Release(12);
                s.Core.Destroy(11);
                Assert.Equal(new[] { "Zombie" }, s.Names("MonsterList"));
                Assert.Empty(s.Names("DefinedList"));
            }
        }

        [Fact]
        public void I4_Detect_AnnouncesWithAMarker()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.AddRule("drudge");
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                Assert.Contains("[Radar] Detected: Drudge Skulker", s.ChatLines);
                // Without Mark, no marker is drawn.
                Assert.Empty(s.Markers());

                s.Control<HudCheckBox>("Mark").Checked = true;
                s.Create(101, ObjectClass.Monster, "Drudge Two");
                // Ticking Mark marks the object already listed, and the new object is marked when
                // it is detected.
                Assert.Equal(new[] { 100, 101 }, s.Markers());
                s.Core.WorldFilter.Release(100);
                s.Core.Destroy(101);
                Assert.Empty(s.Markers());
            }
        }

        [Fact]
        public void I5_Refresh_EveryFiveSecondsAndOnCommand()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.AddRule("drudge");
                WorldObject a = s.Create(100, ObjectClass.Monster, "Drudge A");
                WorldObject b = s.Create(101, ObjectClass.Monster, "Drudge B");
                s.Create(102, ObjectClass.Npc, "Crier");
                a.Container = 5;
                b.Container = 5;
                s.Core.WorldFilter.Move(102, 0.3, -0.4);
                // IxroTro's commands carry a ! before the word.
                Assert.True(s.Core.Say("/radar !Refresh"));
                Assert.Contains("[Radar] Refreshed", s.ChatLines);
                Assert.Empty(s.Names("DefinedList"));
                // The drudges inside a container are dropped. The Crier, moved to 0.3 north and
                // -0.4 east, shows 0.3N, 0.4W.
                Assert.Equal(new[] { "0.3N, 0.4W", "0.5" }, new[] { 2, 3 }.Select(c => s.Cell("NPCList", 0, c)));

                s.Core.WorldFilter.Move(102, 0, 0);
                // After 3.5 seconds the row still shows the old place, and by 5.5 seconds it shows
                // the new one. This pins the timed refresh to between those two marks.
                s.Wait(3500);
                Assert.Equal("0.3N, 0.4W", s.Cell("NPCList", 0, 2));
                s.Wait(2000);
                Assert.Equal("0.0N, 0.0E", s.Cell("NPCList", 0, 2));
            }
        }

        [Fact]
        public void I6_Rescan_ListsEveryKnownObjectAgainWithoutDuplicates()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.Create(10, ObjectClass.Portal, "Portal A");
                s.Create(11, ObjectClass.Portal, "Portal B");
                // Removing Portal A and then rescanning appends it after Portal B, which stays in
                // place and is not listed twice.
                s.List("PortalList").ClickCell(0, 4);
                Assert.True(s.Core.Say("/radar !Rescan"));
                s.Control<HudButton>("Rescan").Press();
                Assert.Equal(new[] { "Portal B", "Portal A" }, s.Names("PortalList"));
                Assert.Equal(2, s.ChatLines.Count(l => l == "[Radar] Rescanned"));
            }
        }

        [Fact]
        public void I7_Reload_RereadsTheRulesAndKeepsTheWindowsSettings()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Create(11, ObjectClass.Npc, "Crier");
                s.Control<HudCheckBox>("Pointer").Checked = true;
                // The test edits the saved record, writes it back, and then asks the plugin to
                // reload it.
                Settings file = Saved();
                file.Entries.Add(new Entry { ID = 1, Name = "bat" });
                new XMLRepository().SaveSetting(file);
                Assert.True(s.Core.Say("/radar !Reload"));
                Assert.Equal(new[] { "Bat" }, s.Names("DefinedList"));

                file.Entries.Add(new Entry { ID = 2, Name = "crier" });
                new XMLRepository().SaveSetting(file);
                s.Control<HudButton>("Reload").Press();
                Assert.Equal(new[] { "Bat", "Crier" }, s.Names("DefinedList"));
                // Both rules show class Any, since neither entry sets one.
                Assert.Equal(new[] { "Any", "Any" }, s.Names("SettingList"));

                s.View.Location = new Point(30, 40);
                // Unloading writes the window's state. The ticked Pointer and the new place are
                // found even though the test rewrote the file in between.
                s.Unload();
                Settings saved = Saved();
                Assert.True(saved.Pointer);
                Assert.Equal(new Point(30, 40), new Point(saved.X, saved.Y));
            }
        }

        [Fact]
        public void I8_Help_SaysComingSoon()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                Assert.True(s.Core.Say("/radar !help"));
                Assert.Contains("[Radar] Help Coming Soon!", s.ChatLines);
                // The word without ! is not an IxroTro command, so the line is not eaten.
                Assert.False(s.Core.Say("/radar Help"));
            }
        }

        [Fact]
        public void I9_AddRule_TakesTheNextIdSavesShowsAndRescans()
        {
            Settings settings = new Settings();
            // Ids 7 and 3 are saved out of order. The new rule gets 8, one more than the largest
            // id, not one more than the last.
            settings.Entries.Add(new Entry { ID = 7, Name = "x" });
            settings.Entries.Add(new Entry { ID = 3, Name = "y" });
            Save(settings);
            using (Session s = Session.IxroTro(false))
            {
                s.Login();
                s.Create(100, ObjectClass.Monster, "Drudge Skulker");
                s.AddRule("Drudge Skulker", "Monster", true);
                // The new rule is row 2, after the two rules already saved.
                Assert.Equal(new[] { "Drudge Skulker", "Monster", "E", "8" }, new[] { 0, 1, 2, 4 }.Select(c => s.Cell("SettingList", 2, c)));
                Assert.Equal(8, Saved().Entries.Last().ID);
                Assert.Equal(new[] { "Drudge Skulker" }, s.Names("DefinedList"));
                Assert.Equal("", s.Control<HudTextBox>("CustomNameTxt").Text);

                // The empty Any rule is refused, so the file keeps three entries.
                s.AddRule("", "Any", true);
                Assert.Equal(3, Saved().Entries.Count);
                Assert.False(s.Control<HudCheckBox>("ExactChk").Checked);
            }
        }

        [Fact]
        public void I10_AddSelected_SavesAnExactRuleForTheSelection()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.Create(100, ObjectClass.Npc, "Crier");
                s.Core.Actions.SelectItem(100);
                s.Control<HudButton>("AddSelected").Press();
                Entry saved = Assert.Single(Saved().Entries);
                // With no rules yet, the first id is 1.
                Assert.True(saved.ExactMatch && saved.Name == "Crier" && saved.ObjectClass == "Npc" && saved.ID == 1);
                Assert.Equal(new[] { "Crier" }, s.Names("DefinedList"));
            }
        }

        [Fact]
        public void I11_DeleteRule_SavesAndDropsObjectsThatNoLongerMatch()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.Control<HudCheckBox>("Mark").Checked = true;
                s.AddRule("drudge");
                s.AddRule("", "Npc");
                s.Create(100, ObjectClass.Monster, "Drudge A");
                s.Create(101, ObjectClass.Monster, "Drudge B");
                s.Create(102, ObjectClass.Npc, "Crier");
                // Rows keep creation order, so DefinedList row 0 is Drudge A and SettingList row 0
                // is the drudge rule.
                s.List("DefinedList").ClickCell(0, 4);
                s.List("SettingList").ClickCell(0, 3);
                // The deletion is written to the file at once.
                Assert.Equal(new[] { "Npc" }, Saved().Entries.Select(e => e.ObjectClass));
                Assert.Equal(new[] { "Npc" }, s.Names("SettingList"));
                Assert.Equal(new[] { "Crier" }, s.Names("DefinedList"));
                Assert.Equal(new[] { 102 }, s.Markers());
            }
        }

        [Fact]
        public void I12_Pick_SelectsAndPointsOrRemovesOnlyThatRow()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.AddRule("bat");
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Control<HudCheckBox>("Pointer").Checked = true;
                s.List("DefinedList").ClickCell(0, 1);
                Assert.Equal(10, s.Core.Actions.CurrentSelection);
                Assert.Equal(new[] { 10 }, s.Markers("arrow"));

                // Removing from DefinedList leaves MonsterList untouched, the reverse of C13.
                s.List("DefinedList").ClickCell(0, 4);
                Assert.Empty(s.Names("DefinedList"));
                Assert.Equal(new[] { "Bat" }, s.Names("MonsterList"));
            }
        }

        [Fact]
        public void I13_Toggles_ActAndAreKeptInTheSettings()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                HudCheckBox pointer = s.Control<HudCheckBox>("Pointer"), mark = s.Control<HudCheckBox>("Mark");
                mark.Checked = true;
                s.AddRule("bat");
                s.Create(10, ObjectClass.Monster, "Bat");
                Assert.Equal(new[] { 10 }, s.Markers());
                // Unticking Mark removes the marker, and ticking it again puts it back for the
                // object still listed.
                mark.Checked = false;
                Assert.Empty(s.Markers());
                mark.Checked = true;
                Assert.Equal(new[] { 10 }, s.Markers());

                pointer.Checked = true;
                s.List("MonsterList").ClickCell(0, 1);
                pointer.Checked = false;
                Assert.Empty(s.Markers("arrow"));
                pointer.Checked = true;
                s.Unload();
                // Both toggles are found in the record after unload.
                Assert.True(Saved().Pointer && Saved().Markers);
            }
        }

        [Fact]
        public void I14_Window_LaysOutAgainAndKeepsSizeAndPosition()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.View.Width = 500;
                s.View.Height = 400;
                s.View.Location = new Point(30, 40);
                HudFixedLayout layout = s.Control<HudFixedLayout>("SettingLayout");
                // The layout at 500 by 400 matches Commander's. SettingList's first column is 350
                // wide at a width of 500.
                Assert.Equal(new Rectangle(82, 325, 75, 20), layout.GetControlRect(s.View.Controls["AddCustom"]));
                Assert.Equal(350, s.List("SettingList").ColumnWidths[0]);
                s.Unload();
                Settings saved = Saved();
                Assert.Equal(new[] { 500, 400, 30, 40 }, new[] { saved.Width, saved.Height, saved.X, saved.Y });
            }
        }

        [Fact]
        public void I15_Selection_OfAnotherObjectDropsTheArrow()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Control<HudCheckBox>("Pointer").Checked = true;
                s.List("MonsterList").ClickCell(0, 1);
                // Selecting an id that has no object still counts as another selection and drops
                // the arrow.
                s.Core.Actions.SelectItem(1);
                Assert.Empty(s.Markers("arrow"));
            }
        }

        [Fact]
        public void I16_Shutdown_SavesStopsAndDisposes()
        {
            using (Session s = Session.IxroTro())
            {
                s.Login();
                s.AddRule("bat");
                s.Control<HudCheckBox>("Mark").Checked = true;
                s.Control<HudCheckBox>("Pointer").Checked = true;
                s.Create(10, ObjectClass.Monster, "Bat");
                s.List("DefinedList").ClickCell(0, 1);
                Timer refresher = s.Field<Timer>("Refresher");
                s.Unload();
                // Unload writes Setting.xml into the session's folder.
                Assert.True(File.Exists(Path.Combine(Session.Folder, "Setting.xml")));
                Assert.False(refresher.Enabled);
                Assert.Empty(s.Core.D3DService.Shown);
                Assert.DoesNotContain(s.View, VirindiViewService.HudView.OpenViews);
                // After unload, commands are not handled and later events raise no exception.
                Assert.False(s.Core.Say("/radar !Refresh"));
                s.Create(10, ObjectClass.Monster, "Bat");
                s.Core.Actions.SelectItem(10);
                Assert.DoesNotContain("Exception", s.Chat);
            }
        }

        [Fact]
        public void I17_Errors_AreWrittenToChatAndAnExceptionFile()
        {
            Session.Reset();
            Directory.CreateDirectory(Session.Folder);
            // Width holds text that is not a number, so reading the settings fails while the
            // plugin starts.
            File.WriteAllText(Path.Combine(Session.Folder, "Setting.xml"), "<Settings><Width>wide</Width></Settings>");
            using (Session s = Session.IxroTro(false))
            {
                Assert.Contains(s.ChatLines, l => l.StartsWith("[Radar] Exception: "));
                Assert.Contains("<Message>", File.ReadAllText(Session.Files("Exception").First()));
                // Despite the failed read, the window still opens, 300 high.
                Assert.Equal(300, s.View.Height);
            }
        }
    }
}
