/*
 * Drives each plug-in's window the way a user would: rules are entered through the rule controls,
 * world objects arrive through the world filter, and results are read back from the HUD lists.
 * Theories run each check once per plug-in.
 */
using System.Linq;
using Decal.Adapter.Wrappers;
using Xunit;

namespace Radar.Tests
{
    /// <summary>
    /// The rules that both plug-ins list objects by, each group run in each plug-in.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Any name other than "Commander" starts IxroTro. Login puts the own character, Bob with
        /// ID 1, into the world before any test object.
        /// </summary>
        private static Session Start(string plugin)
        {
            Session s = plugin == "Commander" ? Session.Commander() : Session.IxroTro();
            s.Login();
            return s;
        }

        [Theory]
        [InlineData("Commander")]
        [InlineData("IxroTro")]
        public void ExactRulesAreCaseSensitiveAndWhole_OthersAreCaseInsensitiveSubstrings(string plugin)
        {
            using (Session s = Start(plugin))
            {
                // Trace: "Drudge" (10) matches exactly, "drudge" (11) differs in case, "Drudge
                // Slinker" (12) has extra text, and "Old Skull" (13) contains "skul" ignoring
                // case.
                s.AddRule("Drudge", "Any", true);
                s.AddRule("SKUL");
                s.Create(10, ObjectClass.Monster, "Drudge");
                s.Create(11, ObjectClass.Monster, "drudge");
                s.Create(12, ObjectClass.Monster, "Drudge Slinker");
                s.Create(13, ObjectClass.Npc, "Old Skull");
                // The names are sorted because the list's row order is not what is under test.
                Assert.Equal(new[] { "Drudge", "Old Skull" }, s.Names("DefinedList").OrderBy(n => n));
            }
        }

        [Theory]
        [InlineData("Commander")]
        [InlineData("IxroTro")]
        public void AClassLimitsANamedRuleAndAloneMatchesTheWholeClass(string plugin)
        {
            using (Session s = Start(plugin))
            {
                // Trace: 10 matches "drudge" as a Monster, 11 is the wrong class, 12 fails the Npc
                // limit, 13 matches exactly, and 14 matches the empty-name Portal rule.
                s.AddRule("drudge", "Monster");
                s.AddRule("Crier", "Npc", true);
                s.AddRule("", "Portal");
                s.Create(10, ObjectClass.Monster, "Drudge");
                s.Create(11, ObjectClass.Npc, "Drudge Merchant");
                s.Create(12, ObjectClass.Monster, "Crier");
                s.Create(13, ObjectClass.Npc, "Crier");
                s.Create(14, ObjectClass.Portal, "Portal to Town");
                // Column 5 holds the object's ID as text.
                Assert.Equal(new[] { "10", "13", "14" }, Enumerable.Range(0, s.List("DefinedList").RowCount).Select(r => s.Cell("DefinedList", r, 5)).OrderBy(n => n));
            }
        }

        [Theory]
        [InlineData("Commander")]
        [InlineData("IxroTro")]
        public void ContainedObjectsPetsAndTheOwnCharacterAreLeftOut(string plugin)
        {
            using (Session s = Start(plugin))
            {
                // A container or that behavior value moves an object out of one list but not the
                // other. Bob, the own character, must not appear in PlayerList.
                s.AddRule("", "Monster");
                s.Create(10, ObjectClass.Monster, "Packed Drudge", container: 1);
                s.Create(11, ObjectClass.Monster, "Pet Drudge", behavior: 0x4000014);
                s.Create(12, ObjectClass.Player, "Ann");
                Assert.Equal(new[] { "Pet Drudge" }, s.Names("DefinedList"));
                Assert.Equal(new[] { "Packed Drudge" }, s.Names("MonsterList"));
                Assert.Equal(new[] { "Ann" }, s.Names("PlayerList"));
            }
        }

        [Fact]
        public void CommanderInsertsRowsSortedByTrimmedName()
        {
            using (Session s = Start("Commander"))
            {
                // Each ID is the current row count plus 10, so the objects get 10 to 14 in order,
                // provided each one adds a row.
                foreach (string name in new[] { "Drudge", "Bat", "Cow", " Ant", "Bat" })
                    s.Create(s.List("NPCList").RowCount + 10, ObjectClass.Npc, name);
                // " Ant" sorts first because its name is compared after trimming.
                Assert.Equal(new[] { " Ant", "Bat", "Bat", "Cow", "Drudge" }, s.Names("NPCList"));
                // Both "Bat" rows keep their arrival order: ID 11 before ID 14.
                Assert.Equal(new[] { "11", "14" }, new[] { 1, 2 }.Select(r => s.Cell("NPCList", r, 5)));
            }
        }
    }
}
