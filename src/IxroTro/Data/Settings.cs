/*
 * Holds the state that is written to and read back from the settings XML file: an entry list,
 * width and height values, two flags and an X,Y pair. Each value sits in a private field behind a
 * public read/write property, and those public properties are what XmlSerializer writes out.
 */
using System.Collections.Generic;

namespace IxroTro.Data
{
    public class Settings
    {
        #region Public Members

        private List<Entry> _entries;

        public List<Entry> Entries
        {
            get { return _entries; }
            set { _entries = value; }
        }

        private int _width;

        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        private int _height;

        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        private bool _pointer;

        public bool Pointer
        {
            get { return _pointer; }
            set { _pointer = value; }
        }

        private bool _markers;

        public bool Markers
        {
            get { return _markers; }
            set { _markers = value; }
        }

        private int _x;

        public int X
        {
            get { return _x; }
            set { _x = value; }
        }

        private int _y;

        public int Y
        {
            get { return _y; }
            set { _y = value; }
        }

        #endregion

        /// <summary>
        /// Starts with an empty list, so a fresh Settings, such as the one GetSetting returns when
        /// no file exists, has a non-null Entries.
        /// </summary>
        public Settings()
        {
            _entries = new List<Entry>();
        }
    }
}
