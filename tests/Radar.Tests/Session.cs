/*
 * Sets up a test run of one plug-in. It optionally empties the settings folder, sends Console
 * output to a buffer that serves as chat, loads the plug-in and completes its initialization, and
 * then treats the most recently opened HudView as the plug-in's window. The helpers log in, create
 * world objects, fill and press controls, and read lists, markers and private fields. Dispose
 * unloads the plug-in once and restores the console. Test parallelization is disabled because
 * Console.Out and the settings folder are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Radar.Tests
{
    /// <summary>
    /// Starts a plug-in as the host example does (Startup, then PluginInitComplete through the
    /// stand-in host) in an empty settings folder, and keeps what it writes to chat.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Reset refuses to run unless this path lies under the temp path.
        /// </summary>
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Decal Plugins", "Commander", "Radar");

        public readonly PluginBase Plugin;
        public readonly CoreManager Core;
        public readonly HudView View;
        private readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// This initializer runs before the constructor redirects the console, so it keeps the real
        /// writer for Dispose to restore.
        /// </summary>
        private readonly TextWriter Before = Console.Out;
        /// <summary>
        /// Stops Dispose from unloading a second time after an explicit Unload.
        /// </summary>
        private bool Unloaded;

        private Session(PluginBase plugin, bool clean)
        {
            // Passing clean as false keeps earlier files, so a test can restart a plug-in over
            // settings it saved before.
            if (clean) Reset();
            // The console is redirected before loading, so anything written during startup is
            // captured.
            Console.SetOut(Output);
            Plugin = plugin;
            Core = CoreManager.Load(plugin);
            Core.InitComplete();
            // Throws if no view has been opened.
            View = HudView.OpenViews.Last();
        }

        /// <summary>
        /// Empties the settings folder, which must not be the user's: see the README's test command.
        /// </summary>
        public static void Reset()
        {
            Assert.StartsWith(Path.GetTempPath(), Folder);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        public static Session Commander(bool clean = true) { return new Session(new Commander.Radar.PluginCore(), clean); }
        public static Session IxroTro(bool clean = true) { return new Session(new IxroTro.PluginCore(), clean); }

        public string Chat { get { return Output.ToString(); } }
        /// <summary>
        /// Empty lines are dropped, and a message with an embedded newline becomes several lines.
        /// </summary>
        public string[] ChatLines { get { return Chat.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries); } }
        public string SettingFile { get { return File.ReadAllText(Path.Combine(Folder, "Setting.xml")); } }

        public void Login(string name = "Bob", int id = 1)
        {
            // The login is followed by a player object with the same ID as the character.
            Core.CharacterFilter.Login("Frostfell", name, id);
            Core.WorldFilter.Create(new WorldObject(id, name, ObjectClass.Player, 0, 0));
        }

        public WorldObject Create(int id, ObjectClass objectClass, string name, double ns = 0, double ew = 0, int container = 0, int behavior = 0)
        {
            WorldObject obj = new WorldObject(id, name, objectClass, ns, ew) { Container = container, Behavior = behavior };
            Core.WorldFilter.Create(obj);
            return obj;
        }

        public T Field<T>(string name)
        {
            // Finds only non-public instance fields declared on the plug-in's own class; an
            // unknown name makes GetField return null and the call throw.
            return (T)Plugin.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin);
        }

        public T Control<T>(string name) where T : HudControl { return (T)View.Controls[name]; }
        public HudList List(string name) { return Control<HudList>(name); }

        public string Cell(string list, int row, int col) { return ((HudStaticText)List(list)[row][col]).Text; }

        /// <summary>
        /// Column 1 of every row.
        /// </summary>
        public List<string> Names(string list)
        {
            return Enumerable.Range(0, List(list).RowCount).Select(r => Cell(list, r, 1)).ToList();
        }

        public void AddRule(string name, string objectClass = "Any", bool exact = false)
        {
            Control<HudTextBox>("CustomNameTxt").Text = name;
            HudCombo combo = Control<HudCombo>("ObjClass");
            // Selects the item whose text equals objectClass; First throws if no item has that
            // text.
            combo.Current = Enumerable.Range(0, combo.Count).First(i => ((HudStaticText)combo[i]).Text == objectClass);
            Control<HudCheckBox>("ExactChk").Checked = exact;
            Control<HudButton>("AddCustom").Press();
        }

        public List<int> Markers(string kind = "marker")
        {
            return Core.D3DService.Shown.Where(s => s.Kind == kind).Select(s => s.Target).ToList();
        }

        public static string[] Files(string sub)
        {
            string dir = Path.Combine(Folder, sub);
            // A missing folder gives an empty array instead of an exception.
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
        }

        /// <summary>
        /// Lets the plug-in's timers tick for the given time.
        /// </summary>
        public void Wait(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                // DoEvents runs pending window messages on this thread, which lets WinForms timers
                // tick; the 10 ms sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Unload()
        {
            Unloaded = true;
            Core.Unload();
        }

        public void Dispose()
        {
            if (!Unloaded) Unload();
            Console.SetOut(Before);
        }
    }
}
