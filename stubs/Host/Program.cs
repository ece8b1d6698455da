// Host example: a stand-in for Decal's part in running a plug-in, with no game client behind it.
// It loads a plug-in assembly, creates its PluginBase class, calls Startup, raises
// PluginInitComplete, then reads typed lines, one action each (see Usage), while the plug-in's
// timers tick. End of input quits as "quit" does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService;
using VirindiViewService.Controls;

namespace Host
{
    public static class Program
    {
        private const string Usage = @"login SERVER NAME ID
create ID CLASS NAME NS EW [container=N] [behavior=N] [icon=N] [bool|long|double|string:KEY=VALUE]...
move ID NS EW | release ID | destroy ID | select ID | open ID
say TEXT
click LIST ROW COL | press BUTTON | check CHECKBOX on|off | type TEXTBOX TEXT | choose COMBO ITEM
window move X Y | window size W H
show | wait MS | quit
(NS and EW are map coordinates, south and west negative; quote a name that has spaces)";

        private static CoreManager Core;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host.exe PLUGIN.dll, then one action a line:\n" + Usage);
                return 2;
            }

            // The first concrete PluginBase type in the assembly is the one loaded, so a dll
            // holding more than one still loads just one; Decal instead creates the class that the
            // plug-in's registration names.
            Type type = Assembly.LoadFrom(args[0]).GetTypes().First(t => typeof(PluginBase).IsAssignableFrom(t) && !t.IsAbstract);
            FriendlyNameAttribute name = (FriendlyNameAttribute)Attribute.GetCustomAttribute(type, typeof(FriendlyNameAttribute));
            Console.WriteLine("Loaded {0}", name != null ? name.Name : type.FullName);
            Core = CoreManager.Load((PluginBase)Activator.CreateInstance(type));
            Core.InitComplete();

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            DateTime waitUntil = DateTime.MinValue;
            while (true)
            {
                Application.DoEvents();
                string line;
                if (DateTime.Now < waitUntil || !lines.TryTake(out line, 10))
                {
                    if (lines.IsCompleted && DateTime.Now >= waitUntil) break;
                    Thread.Sleep(5);
                    continue;
                }
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                try
                {
                    List<string> words = Split(line);
                    if (words[0] == "quit") break;
                    if (words[0] == "wait") waitUntil = DateTime.Now.AddMilliseconds(int.Parse(words[1]));
                    else Run(words, line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("? {0}\n{1}", ex.Message, Usage);
                }
            }
            Core.Unload();
            return 0;
        }

        private static void Run(List<string> w, string line)
        {
            WorldFilter world = Core.WorldFilter;
            switch (w[0])
            {
                case "login": Core.CharacterFilter.Login(w[1], w[2], int.Parse(w[3])); break;
                case "create": world.Create(NewObject(w)); break;
                case "move": world.Move(int.Parse(w[1]), double.Parse(w[2]), double.Parse(w[3])); break;
                case "release": world.Release(int.Parse(w[1])); break;
                case "destroy": Core.Destroy(int.Parse(w[1])); break;
                case "select": Core.Actions.SelectItem(int.Parse(w[1])); break;
                case "open": Core.OpenContainer(int.Parse(w[1])); break;
                case "say": Core.Say(line.Substring(line.IndexOf("say") + 4)); break;
                case "click": Find<HudList>(w[1]).ClickCell(int.Parse(w[2]), int.Parse(w[3])); break;
                case "press": Find<HudButton>(w[1]).Press(); break;
                case "check": Find<HudCheckBox>(w[1]).Checked = w[2] == "on"; break;
                case "type": Find<HudTextBox>(w[1]).Text = w.Count > 2 ? w[2] : string.Empty; break;
                case "choose": Choose(Find<HudCombo>(w[1]), w[2]); break;
                case "window":
                    HudView view = HudView.OpenViews[0];
                    if (w[1] == "move") view.Location = new System.Drawing.Point(int.Parse(w[2]), int.Parse(w[3]));
                    else { view.Width = int.Parse(w[2]); view.Height = int.Parse(w[3]); }
                    break;
                case "show": Show(); break;
                default: throw new ArgumentException("unknown action " + w[0]);
            }
        }

        private static WorldObject NewObject(List<string> w)
        {
            WorldObject obj = new WorldObject(int.Parse(w[1]), w[3], (ObjectClass)Enum.Parse(typeof(ObjectClass), w[2], true), double.Parse(w[4]), double.Parse(w[5]));
            foreach (string option in w.Skip(6))
            {
                string[] kv = option.Split(new[] { '=' }, 2);
                string[] kind = kv[0].Split(':');
                switch (kind[0])
                {
                    case "container": obj.Container = int.Parse(kv[1]); break;
                    case "behavior": obj.Behavior = Convert.ToInt32(kv[1], kv[1].StartsWith("0x") ? 16 : 10); break;
                    case "icon": obj.Icon = Convert.ToInt32(kv[1], kv[1].StartsWith("0x") ? 16 : 10); break;
                    case "bool": obj.Bools[int.Parse(kind[1])] = bool.Parse(kv[1]); break;
                    case "long": obj.Longs[int.Parse(kind[1])] = int.Parse(kv[1]); break;
                    case "double": obj.Doubles[int.Parse(kind[1])] = double.Parse(kv[1]); break;
                    case "string": obj.Strings[int.Parse(kind[1])] = kv[1]; break;
                    default: throw new ArgumentException("unknown option " + option);
                }
            }
            return obj;
        }

        private static void Choose(HudCombo combo, string item)
        {
            for (int i = 0; i < combo.Count; i++)
                if (((HudStaticText)combo[i]).Text == item || i.ToString() == item) { combo.Current = i; return; }
            throw new ArgumentException("no item " + item);
        }

        private static T Find<T>(string name) where T : HudControl
        {
            T control = HudView.OpenViews[0].Controls[name] as T;
            if (control == null) throw new ArgumentException("no " + typeof(T).Name + " named " + name);
            return control;
        }

        private static void Show()
        {
            foreach (HudView view in HudView.OpenViews)
            {
                Console.WriteLine("Window \"{0}\" {1}x{2} at {3},{4}", view.Title, view.Width, view.Height, view.Location.X, view.Location.Y);
                foreach (HudControl c in view.Controls)
                {
                    if (c is HudCheckBox) Console.WriteLine("  {0}: {1}", c.Name, ((HudCheckBox)c).Checked ? "on" : "off");
                    HudList list = c as HudList;
                    if (list == null) continue;
                    Console.WriteLine("  {0} ({1} rows)", list.Name, list.RowCount);
                    for (int r = 0; r < list.RowCount; r++)
                    {
                        StringBuilder row = new StringBuilder("    " + r + ":");
                        for (int col = 0; col < list.Columns.Count; col++)
                        {
                            HudControl cell = list[r][col];
                            HudStaticText text = cell as HudStaticText;
                            string s = text != null ? text.Text : Icon(((HudPictureBox)cell).Image);
                            if (text != null && !text.TextColor.IsEmpty) s += " (" + text.TextColor.Name + ")";
                            row.Append(" | " + (cell.Visible ? s : "[" + s + "]"));
                        }
                        Console.WriteLine(row);
                    }
                }
            }
            foreach (D3DObj shown in Core.D3DService.Shown)
                Console.WriteLine("  {0} on {1}", shown.Kind, shown.Target);
        }

        private static string Icon(ACImage image)
        {
            return image == null ? "-" : image.Size.IsEmpty ? "icon 0x" + image.PortalIcon.ToString("X") : "image";
        }

        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; if (word == null) word = new StringBuilder(); continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (word != null) words.Add(word.ToString());
                    word = null;
                    continue;
                }
                if (word == null) word = new StringBuilder();
                word.Append(ch);
            }
            if (word != null) words.Add(word.ToString());
            return words;
        }
    }
}
