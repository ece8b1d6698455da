/*
 * Tests the Setting.xml repositories of both plug-ins through their public methods. Each test runs
 * inside a Session, which first empties the settings folder and captures chat output.
 * WriteSettingFile overwrites the file directly with hand-written or truncated XML, and the test
 * then checks how the repository reads it back. Within a test the asserts depend on each other,
 * because later IDs and lists follow from the entries that earlier calls saved or deleted.
 */
using System.IO;
using System.Linq;
using Xunit;
using CommanderDb = Commander.Radar.Data.XMLRepository;
using IxroTroDb = IxroTro.Data.XMLRepository;

namespace Radar.Tests
{
    /// <summary>
    /// Both plug-ins' Setting.xml repositories, each used inside a started plug-in, as its catch
    /// blocks write to chat.
    /// </summary>
    public class RepositoryTests
    {
        /// <summary>
        /// Creates the folder first because Session.Reset deletes it; WriteAllText then replaces
        /// the whole file.
        /// </summary>
        private static void WriteSettingFile(string xml)
        {
            Directory.CreateDirectory(Session.Folder);
            File.WriteAllText(Path.Combine(Session.Folder, "Setting.xml"), xml);
        }

        [Fact]
        public void CommanderRuleIdsFollowTheHighestSavedIdAndDeleteTakesOnlyAnExistingId()
        {
            using (Session.Commander())
            {
                CommanderDb db = new CommanderDb();
                // With no file yet there is nothing to delete, so ID 1 is refused.
                Assert.False(db.DeleteEntry(1));
                Assert.Equal(1, db.AddEntry(new Commander.Radar.Data.Entry { Name = "b" }));
                Assert.Equal(2, db.AddEntry(new Commander.Radar.Data.Entry { Name = "a", ObjectClass = "Npc", ExactMatch = true }));
                // After ID 1 is deleted, the next ID is 3 because the highest saved ID is still 2.
                Assert.True(db.DeleteEntry(1));
                Assert.False(db.DeleteEntry(1));
                Assert.Equal(3, db.AddEntry(new Commander.Radar.Data.Entry { Name = "c" }));
                // Entry c never set ObjectClass or ExactMatch, so it shows an empty class and
                // False.
                Assert.Equal(new[] { "a:2:Npc:True", "c:3::False" }, db.GetEntries().Select(e => e.Name + ":" + e.ID + ":" + e.ObjectClass + ":" + e.ExactMatch));
            }
        }

        [Fact]
        public void CommanderSkipsUnreadableEntriesAndRefusesAMalformedFile()
        {
            using (Session s = Session.Commander())
            {
                // The first entry's ID "x" is not a number, so only "good" with ID 4 should be
                // read.
                WriteSettingFile("<Settings><Entries><Entry><ID>x</ID><Name>bad</Name></Entry><Entry><ID>4</ID><Name>good</Name></Entry></Entries></Settings>");
                CommanderDb db = new CommanderDb();
                Assert.Equal(new[] { "good" }, db.GetEntries().Select(e => e.Name));
                // 5 is the highest readable ID, 4, plus one; the unreadable entry does not count.
                Assert.Equal(5, db.AddEntry(new Commander.Radar.Data.Entry { Name = "next" }));

                // The same db instance is reused, so these expectations rely on each call reading
                // the file again.
                WriteSettingFile("<Settings><Entries>");
                Assert.Empty(db.GetEntries());
                Assert.Equal(-1, db.AddEntry(new Commander.Radar.Data.Entry { Name = "lost" }));
                Assert.Contains(s.ChatLines, l => l.StartsWith("[Radar] Exception: "));
            }
        }

        [Fact]
        public void CommanderKeepsSettingsPerServerAndCharacterWhateverTheirQuotes()
        {
            using (Session.Commander())
            {
                CommanderDb db = new CommanderDb();
                // With no file at all, the returned UI has UsePointer off.
                Assert.False(db.GetUI("Frostfell", "Bob").UsePointer);
                // The name "loginnotcomplete" is refused, and no file is created.
                Assert.False(db.SaveUI(new Commander.Radar.Data.UI { ServerName = "Frostfell", PlayerName = "loginnotcomplete", Width = 1 }));
                Assert.False(File.Exists(Path.Combine(Session.Folder, "Setting.xml")));

                // Width is set to the name's length, so each read-back shows which record came
                // back: 3, 6, 9 and 5.
                foreach (string name in new[] { "Bob", "O'Neil", "The \"Kid\"", "a\"b'c" })
                    Assert.True(db.SaveUI(new Commander.Radar.Data.UI { ServerName = "Frostfell", PlayerName = name, Width = name.Length, UseMarkers = true }));
                // The same player name on another server must be stored as a separate record.
                db.SaveUI(new Commander.Radar.Data.UI { ServerName = "Leafcull", PlayerName = "Bob", Width = 99 });
                Assert.Equal(new[] { 3, 6, 9, 5 }, new[] { "Bob", "O'Neil", "The \"Kid\"", "a\"b'c" }.Select(n => db.GetUI("Frostfell", n).Width));
                Assert.Equal(99, db.GetUI("Leafcull", "Bob").Width);

                // Once the file exists, an unsaved character is expected to get UsePointer and
                // UseMarkers on, UseAlerts off and Width 0.
                Commander.Radar.Data.UI unsaved = db.GetUI("Frostfell", "Ann");
                Assert.True(unsaved.UsePointer && unsaved.UseMarkers && !unsaved.UseAlerts && unsaved.Width == 0);
            }
        }

        [Fact]
        public void IxroTroGivesDefaultsForAMissingOrMalformedFileAndTheHighestId()
        {
            using (Session s = Session.IxroTro())
            {
                IxroTroDb db = new IxroTroDb();
                Assert.Equal(0, db.GetMaxSettingID());
                IxroTro.Data.Settings settings = db.GetSetting();
                // IDs are added out of order, so the maximum must be 7, not the last one added.
                settings.Entries.Add(new IxroTro.Data.Entry { ID = 7 });
                settings.Entries.Add(new IxroTro.Data.Entry { ID = 2 });
                db.SaveSetting(settings);
                Assert.Equal(7, db.GetMaxSettingID());

                // A truncated file is expected to yield default settings and a maximum ID of 0,
                // and to report the exception in chat.
                WriteSettingFile("<Settings><Width>");
                Assert.Empty(db.GetSetting().Entries);
                Assert.Equal(0, db.GetMaxSettingID());
                Assert.Contains(s.ChatLines, l => l.StartsWith("[Radar] Exception: "));
            }
        }
    }
}
