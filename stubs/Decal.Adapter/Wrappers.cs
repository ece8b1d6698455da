// Stand-in for Decal's wrappers (the host program's view of the game client), which no registry
// serves: the character, the world the host example types in, the actions and the 3D markers.
// Markers and arrows print when made and disposed instead of being drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using Decal.Adapter;

namespace Decal.Adapter.Wrappers
{
    // Only the classes that the plug-ins name.
    public enum ObjectClass { Monster, Corpse, Portal, Npc, Player }
    public enum BoolValueKey { }
    public enum DoubleValueKey { }
    public enum LongValueKey { }
    public enum StringValueKey { }
    public enum D3DShape { VerticalArrow }

    public class PluginHost
    {
        internal PluginHost(HooksWrapper actions) { Actions = actions; }
        public HooksWrapper Actions { get; private set; }
    }

    public class HooksWrapper
    {
        private CoreManager Core;

        internal HooksWrapper(CoreManager core) { Core = core; }

        public int CurrentSelection { get; private set; }

        public void AddChatText(string text, int color)
        {
            // The color is ignored and the text is only printed; Decal shows the line in the
            // game's chat window in that color.
            Console.WriteLine(text);
        }

        public bool IsValidObject(int id)
        {
            return Core.WorldFilter[id] != null;
        }

        public void SelectItem(int id)
        {
            CurrentSelection = id;
            Core.RaiseItemSelected(id);
        }
    }

    public class CharacterFilter
    {
        public event EventHandler LoginComplete;

        internal CharacterFilter() { Name = "LoginNotComplete"; }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Server { get; private set; }

        public void Login(string server, string name, int id)
        {
            Server = server;
            Name = name;
            Id = id;
            if (LoginComplete != null) LoginComplete(this, EventArgs.Empty);
        }
    }

    public class WorldFilter
    {
        private Dictionary<int, WorldObject> Objects = new Dictionary<int, WorldObject>();

        public event EventHandler<CreateObjectEventArgs> CreateObject;
#pragma warning disable 67 // only IxroTro's unjoined Trackers listen; nothing here changes objects
        public event EventHandler<ChangeObjectEventArgs> ChangeObject;
#pragma warning restore 67
        public event EventHandler<MoveObjectEventArgs> MoveObject;
        public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;

        /// <summary>
        /// Null for an id that is not in the world.
        /// </summary>
        public WorldObject this[int id]
        {
            get { WorldObject obj; return Objects.TryGetValue(id, out obj) ? obj : null; }
        }

        public WorldObjectCollection GetAll()
        {
            return new WorldObjectCollection(new List<WorldObject>(Objects.Values));
        }

        /// <summary>
        /// Straight-line distance between two objects in map units; an id not in the world stands
        /// at 0N, 0E.
        /// </summary>
        public double Distance(int id1, int id2)
        {
            CoordsObject a = this[id1] != null ? this[id1].Coordinates() : new CoordsObject(0, 0);
            CoordsObject b = this[id2] != null ? this[id2].Coordinates() : new CoordsObject(0, 0);
            double ns = a.NorthSouth - b.NorthSouth, ew = a.EastWest - b.EastWest;
            return Math.Sqrt(ns * ns + ew * ew);
        }

        public void Create(WorldObject obj)
        {
            Objects[obj.Id] = obj;
            if (CreateObject != null) CreateObject(this, new CreateObjectEventArgs(obj));
        }

        public void Move(int id, double northSouth, double eastWest)
        {
            WorldObject obj = this[id];
            obj.NorthSouth = northSouth;
            obj.EastWest = eastWest;
            if (MoveObject != null) MoveObject(this, new MoveObjectEventArgs(obj));
        }

        public void Release(int id)
        {
            WorldObject obj = Remove(id);
            if (obj != null && ReleaseObject != null) ReleaseObject(this, new ReleaseObjectEventArgs(obj));
        }

        internal WorldObject Remove(int id)
        {
            WorldObject obj = this[id];
            Objects.Remove(id);
            return obj;
        }
    }

    public class WorldObjectCollection : IEnumerable<WorldObject>
    {
        private List<WorldObject> Items;

        internal WorldObjectCollection(List<WorldObject> items) { Items = items; }

        public IEnumerator<WorldObject> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class CreateObjectEventArgs : EventArgs
    {
        public CreateObjectEventArgs(WorldObject obj) { New = obj; }
        public WorldObject New { get; private set; }
    }

    public class ChangeObjectEventArgs : EventArgs
    {
        public ChangeObjectEventArgs(WorldObject obj) { Changed = obj; }
        public WorldObject Changed { get; private set; }
    }

    public class MoveObjectEventArgs : EventArgs
    {
        public MoveObjectEventArgs(WorldObject obj) { Moved = obj; }
        public WorldObject Moved { get; private set; }
    }

    public class ReleaseObjectEventArgs : EventArgs
    {
        public ReleaseObjectEventArgs(WorldObject obj) { Released = obj; }
        public WorldObject Released { get; private set; }
    }

    public class CoordsObject
    {
        public CoordsObject(double northSouth, double eastWest) { NorthSouth = northSouth; EastWest = eastWest; }
        public double NorthSouth { get; private set; }
        public double EastWest { get; private set; }
    }

    public class Vector3Object
    {
        public Vector3Object(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public class WorldObject
    {
        public WorldObject(int id, string name, ObjectClass objectClass, double northSouth, double eastWest)
        {
            Id = id;
            Name = name;
            ObjectClass = objectClass;
            NorthSouth = northSouth;
            EastWest = eastWest;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public ObjectClass ObjectClass { get; private set; }
        public int Container { get; set; }
        public int Behavior { get; set; }
        public int Icon { get; set; }
        public int Category { get; set; }
        public int GameDataFlags1 { get; set; }
        public int PhysicsDataFlags { get; set; }
        public int Type { get; set; }
        public int LastIdTime { get; set; }
        public bool HasIdData { get; set; }
        internal double NorthSouth;
        internal double EastWest;

        public readonly Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        public readonly Dictionary<int, double> Doubles = new Dictionary<int, double>();
        public readonly Dictionary<int, int> Longs = new Dictionary<int, int>();
        public readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
        public readonly List<int> Spells = new List<int>();
        public readonly List<int> ActiveSpells = new List<int>();

        public ICollection<int> BoolKeys { get { return Bools.Keys; } }
        public ICollection<int> DoubleKeys { get { return Doubles.Keys; } }
        public ICollection<int> LongKeys { get { return Longs.Keys; } }
        public ICollection<int> StringKeys { get { return Strings.Keys; } }
        public int SpellCount { get { return Spells.Count; } }
        public int ActiveSpellCount { get { return ActiveSpells.Count; } }

        public int Spell(int index) { return Spells[index]; }
        public int ActiveSpell(int index) { return ActiveSpells[index]; }

        public bool Values(BoolValueKey key, bool fallback) { bool v; return Bools.TryGetValue((int)key, out v) ? v : fallback; }
        public double Values(DoubleValueKey key, double fallback) { double v; return Doubles.TryGetValue((int)key, out v) ? v : fallback; }
        public int Values(LongValueKey key, int fallback) { int v; return Longs.TryGetValue((int)key, out v) ? v : fallback; }
        public string Values(StringValueKey key, string fallback) { string v; return Strings.TryGetValue((int)key, out v) ? v : fallback; }

        public CoordsObject Coordinates() { return new CoordsObject(NorthSouth, EastWest); }

        /// <summary>
        /// Metres east and north of the map centre (one map unit is 240 m); height is not kept.
        /// </summary>
        public Vector3Object RawCoordinates() { return new Vector3Object(EastWest * 240, NorthSouth * 240, 0); }
    }

    public class D3DService
    {
        /// <summary>
        /// Markers and arrows made and not yet disposed.
        /// </summary>
        public readonly List<D3DObj> Shown = new List<D3DObj>();

        public D3DObj MarkObjectWithShape(int id, D3DShape shape, int color)
        {
            // The shape and color are ignored, so every marker is the same printed line; Decal
            // draws the given shape in the given color over the object.
            return new D3DObj(this, "marker", id);
        }

        public D3DObj PointToObject(int id, int color)
        {
            // The color is ignored; Decal draws an arrow in that color pointing to the object.
            return new D3DObj(this, "arrow", id);
        }
    }

    public class D3DObj : IDisposable
    {
        private D3DService Service;

        internal D3DObj(D3DService service, string kind, int target)
        {
            Service = service;
            Kind = kind;
            Target = target;
            Service.Shown.Add(this);
            Console.WriteLine("[3D] {0} on {1}", kind, target);
        }

        public string Kind { get; private set; }
        public int Target { get; private set; }
        public bool Visible { get; set; }
        public bool Autoscale { get; set; }
        public float PBounce { get; set; }
        public float HBounce { get; set; }

        /// <summary>
        /// Scale has an empty body here; in Decal it resizes the 3D object.
        /// </summary>
        public void Scale(float factor) { }

        public void Dispose()
        {
            if (Service.Shown.Remove(this)) Console.WriteLine("[3D] {0} on {1} removed", Kind, Target);
        }
    }
}
