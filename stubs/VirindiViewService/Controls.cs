// Stand-in for the Virindi view service's controls (the HUD library that Decal plug-ins draw
// with): each holds its state and raises its events; the host example clicks, presses, checks,
// types and chooses through the plain public members here.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VirindiViewService.Controls
{
    public abstract class HudControl
    {
        public HudControl() { Visible = true; }

        public string Name { get; set; }
        public bool Visible { get; set; }
    }

    public class HudFixedLayout : HudControl
    {
        private Dictionary<HudControl, Rectangle> Rects = new Dictionary<HudControl, Rectangle>();

        public void SetControlRect(HudControl control, Rectangle rect) { Rects[control] = rect; }

        public Rectangle GetControlRect(HudControl control)
        {
            Rectangle r;
            return Rects.TryGetValue(control, out r) ? r : Rectangle.Empty;
        }
    }

    public class HudTabView : HudControl
    {
    }

    public class HudStaticText : HudControl
    {
        public HudStaticText() { Text = string.Empty; }

        public string Text { get; set; }
        public Color TextColor { get; set; }
    }

    public class HudPictureBox : HudControl
    {
        public ACImage Image { get; set; }
    }

    public class HudTextBox : HudControl
    {
        public HudTextBox() { Text = string.Empty; }

        public string Text { get; set; }
    }

    public class HudButton : HudControl
    {
        public string Text { get; set; }
        public event EventHandler Hit;

        public void Press() { if (Hit != null) Hit(this, EventArgs.Empty); }
    }

    public class HudCheckBox : HudControl
    {
        private bool isChecked;

        public string Text { get; set; }
        public event EventHandler Change;

        /// <summary>
        /// Raises Change when the value changes.
        /// </summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                if (Change != null) Change(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A drop-down whose items are static texts; it starts at item 0.
    /// </summary>
    public class HudCombo : HudControl
    {
        private List<HudStaticText> Items = new List<HudStaticText>();

        public int Current { get; set; }
        public int Count { get { return Items.Count; } }

        public HudControl this[int index] { get { return Items[index]; } }

        public void AddItem(string text, object data)
        {
            Items.Add(new HudStaticText { Text = text });
        }
    }

    public class HudList : HudControl
    {
        public delegate void delClickedControl(object sender, int row, int col);

        private List<HudListRowAccessor> Rows = new List<HudListRowAccessor>();

        /// <summary>
        /// Column kinds as the view names them ("IconColumn" or "TextColumn") and their widths.
        /// </summary>
        public readonly List<string> Columns = new List<string>();
        public readonly List<int> ColumnWidths = new List<int>();

        public event delClickedControl Click;

        public int RowCount { get { return Rows.Count; } }

        public HudListRowAccessor this[int row] { get { return Rows[row]; } }

        public HudListRowAccessor AddRow() { return InsertRow(Rows.Count); }

        /// <summary>
        /// Builds the new row's cells from the columns: a picture box for an icon column, a
        /// static text for a text column.
        /// </summary>
        public HudListRowAccessor InsertRow(int index)
        {
            HudControl[] cells = new HudControl[Columns.Count];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = Columns[i] == "IconColumn" ? (HudControl)new HudPictureBox() : new HudStaticText();
            HudListRowAccessor row = new HudListRowAccessor(cells);
            Rows.Insert(index, row);
            return row;
        }

        public void RemoveRow(int index) { Rows.RemoveAt(index); }

        public void ClearRows() { Rows.Clear(); }

        public void SetColumnWidth(int column, int width) { ColumnWidths[column] = width; }

        public void ClickCell(int row, int col)
        {
            if (Click != null) Click(this, row, col);
        }

        public class HudListRowAccessor
        {
            private HudControl[] Cells;

            internal HudListRowAccessor(HudControl[] cells) { Cells = cells; }

            public HudControl this[int column] { get { return Cells[column]; } }
        }
    }
}
