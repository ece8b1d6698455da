// Stand-in for the Virindi view service (the HUD library that Decal plug-ins draw with), which no
// registry serves. Windows and controls hold their state and raise their events; nothing is drawn.
// Open views are listed in HudView.OpenViews, where the host example finds them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using VirindiViewService.Controls;

namespace VirindiViewService
{
    /// <summary>
    /// An image made from a bitmap or named by a portal icon number.
    /// </summary>
    public class ACImage
    {
        public ACImage(Bitmap image) { Size = image.Size; }
        public ACImage(int portalIcon) { PortalIcon = portalIcon; }

        public Size Size { get; private set; }
        public int PortalIcon { get; private set; }

        public static implicit operator ACImage(int portalIcon) { return new ACImage(portalIcon); }
    }

    public class ViewProperties
    {
        public string Title { get; set; }
        public ACImage Icon { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// The named controls of a view; a name that is not there gives null.
    /// </summary>
    public class ControlGroup : IEnumerable<HudControl>
    {
        private Dictionary<string, HudControl> Named = new Dictionary<string, HudControl>();

        public HudControl this[string name]
        {
            get { HudControl c; return name != null && Named.TryGetValue(name, out c) ? c : null; }
        }

        internal void Add(HudControl control)
        {
            if (!string.IsNullOrEmpty(control.Name)) Named[control.Name] = control;
        }

        public IEnumerator<HudControl> GetEnumerator() { return Named.Values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class HudView : IDisposable
    {
        public static readonly List<HudView> OpenViews = new List<HudView>();

        private int width, height;
        private Point location;

        public HudView(ViewProperties properties, ControlGroup controls)
        {
            Title = properties.Title;
            Icon = properties.Icon;
            width = properties.Width;
            height = properties.Height;
            Controls = controls;
            OpenViews.Add(this);
        }

        public event EventHandler Resize;
        public event EventHandler Moved;

        public string Title { get; private set; }
        public ACImage Icon { get; private set; }
        public ControlGroup Controls { get; private set; }
        public bool UserResizeable { get; set; }
        public Size MinimumClientArea { get; set; }

        public HudControl this[string name] { get { return Controls[name]; } }

        /// <summary>
        /// Each set, by the user or the code, raises Resize; the size never drops below
        /// MinimumClientArea.
        /// </summary>
        public int Width
        {
            get { return width; }
            set { width = Math.Max(value, MinimumClientArea.Width); if (Resize != null) Resize(this, EventArgs.Empty); }
        }

        public int Height
        {
            get { return height; }
            set { height = Math.Max(value, MinimumClientArea.Height); if (Resize != null) Resize(this, EventArgs.Empty); }
        }

        public Point Location
        {
            get { return location; }
            set { location = value; if (Moved != null) Moved(this, EventArgs.Empty); }
        }

        public void Dispose()
        {
            OpenViews.Remove(this);
        }
    }
}
