/*
 * Stores plugin data as XML files under a Radar folder inside the user's Personal special folder.
 * Settings go to a single Setting.xml through XmlSerializer, while each exception report and each
 * world-object dump goes to a new file in an Exception or Dump subfolder, named by the current
 * tick count. Folder helpers create their directory on demand and return its path with a trailing
 * separator, and the public methods append file names to that path. Most public methods catch
 * their own failures, show the message in chat and pass the exception to RecordException, which
 * writes the report and swallows its own errors.
 */
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace IxroTro.Data
{
    /// <summary>
    /// Has no fields, so every call recomputes its folder path and creates the folder if it is
    /// missing, and separate instances share nothing but the files on disk.
    /// </summary>
    public class XMLRepository : IRepository
    {
        #region Private Members

        /// <summary>
        /// Returns the folder that holds Setting.xml, creating it first when absent; SaveSetting
        /// and GetSetting both call this before every file access.
        /// </summary>
        private string GetSettingFolder()
        {
            // The path ends in a backslash, so callers concatenate a file name directly, as in
            // GetSettingFolder() + "Setting.xml".
            DirectoryInfo dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\Commander\\Radar\\");

            try
            {
                if (!dir.Exists)
                    dir.Create();
            }
            catch (Exception ex)
            {
                // A failed create is reported to chat and logged, but the method carries on and
                // still returns the path.
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }

            // The path is returned even when creation failed, so the caller's file operation then
            // fails and is handled by that caller's own catch.
            return dir.FullName;
        }

        /// <summary>
        /// Returns the folder for exception reports, which RecordException uses for every report it
        /// writes.
        /// </summary>
        private string GetExceptionFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\Commander\\Radar\\Exception\\");

            try
            {
                if (!dir.Exists)
                    dir.Create();
            }
            catch (Exception ex)
            {
                // Only chat is used here, because calling RecordException from this helper would
                // call GetExceptionFolder again and could repeat the same failure without end.
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
            }

            return dir.FullName;
        }

        /// <summary>
        /// Returns the folder for world-object dumps; a failure is reported and logged like in
        /// GetSettingFolder.
        /// </summary>
        private string GetDumpFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\Commander\\Radar\\Dump\\");

            try
            {
                if (!dir.Exists)
                    dir.Create();
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }

            return dir.FullName;
        }
        #endregion

        /// <summary>
        /// Writes one XML report per call with the event time, help link, message, source and stack
        /// trace of ex, plus the same fields for its innermost exception when that differs from ex.
        /// </summary>
        public void RecordException(Exception ex)
        {
            // Ticks are 100-nanosecond units, so names such as 638000000000000000.xml grow with
            // time and sort in creation order.
            string path = GetExceptionFolder() + DateTime.Now.Ticks + ".xml";

            // Any error while creating or writing the file is swallowed by the empty catch, so
            // logging failures do not reach callers that are already handling an exception.
            try
            {
                using (FileStream stream = File.Create(path))
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    // Passing false makes the UTF-8 encoding write no byte-order mark at the start
                    // of the file.
                    settings.Encoding = new System.Text.UTF8Encoding(false);
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.Indent = true;

                    using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("Exception");

                        writer.WriteStartElement("EventTime");
                        // The "g" format gives the current culture's short date and short time,
                        // without seconds.
                        writer.WriteString(DateTime.Now.ToString("g"));
                        writer.WriteEndElement();

                        writer.WriteStartElement("HelpLink");
                        // Each text field becomes an empty string when null and is trimmed
                        // otherwise, so WriteString gets no null and no leading or trailing
                        // whitespace.
                        writer.WriteString(ex.HelpLink == null ? string.Empty : ex.HelpLink.Trim());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Message");
                        writer.WriteString(ex.Message == null ? string.Empty : ex.Message.Trim());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Source");
                        writer.WriteString(ex.Source == null ? string.Empty : ex.Source.Trim());
                        writer.WriteEndElement();

                        writer.WriteStartElement("StackTrace");
                        writer.WriteString(ex.StackTrace == null ? string.Empty : ex.StackTrace.Trim());
                        writer.WriteEndElement();

                        // GetBaseException returns ex itself when there is no inner exception, so
                        // this block is written only for wrapped exceptions, and it records the
                        // innermost one rather than every level.
                        if (!ex.Equals(ex.GetBaseException()))
                        {
                            Exception baseException = ex.GetBaseException();

                            writer.WriteStartElement("BaseException");

                            writer.WriteStartElement("HelpLink");
                            writer.WriteString(baseException.HelpLink == null ? string.Empty : baseException.HelpLink.Trim());
                            writer.WriteEndElement();

                            writer.WriteStartElement("Message");
                            writer.WriteString(baseException.Message == null ? string.Empty : baseException.Message.Trim());
                            writer.WriteEndElement();

                            writer.WriteStartElement("Source");
                            writer.WriteString(baseException.Source == null ? string.Empty : baseException.Source.Trim());
                            writer.WriteEndElement();

                            writer.WriteStartElement("StackTrace");
                            writer.WriteString(baseException.StackTrace == null ? string.Empty : baseException.StackTrace.Trim());
                            writer.WriteEndElement();

                            writer.WriteEndElement();
                        }

                        // Closes the Exception root; WriteEndDocument then closes any element
                        // still open.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Writes the whole Settings object to Setting.xml, replacing any earlier file, and reports
        /// and logs a failure instead of throwing.
        /// </summary>
        public void SaveSetting(Settings s)
        {
            // XmlSerializer writes the public read/write properties of Settings and the public
            // fields of each Entry; the private backing fields are not written.
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));

            try
            {
                // Passing false to StreamWriter truncates an existing file, so the file holds only
                // the latest settings.
                using (TextWriter writer = new StreamWriter(GetSettingFolder() + "Setting.xml", false))
                {
                    serializer.Serialize(writer, s);
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }
        }

        /// <summary>
        /// Reads Setting.xml back into a Settings object. It returns a new empty Settings when the
        /// file is missing or cannot be read, so the result is not null.
        /// </summary>
        public Settings GetSetting()
        {
            Settings settings = null;
            XmlSerializer deserializer = new XmlSerializer(typeof(Settings));

            try
            {
                string path = GetSettingFolder() + "Setting.xml";

                // When no file exists, the read is skipped and settings stays null until the
                // fallback below.
                if (File.Exists(path))
                {
                    // The existence check has already passed, so OpenOrCreate opens the existing
                    // file here.
                    using (FileStream stream = new FileStream(GetSettingFolder() + "Setting.xml", FileMode.OpenOrCreate))
                    {
                        settings = (Settings)deserializer.Deserialize(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed or unreadable file is reported and logged here, and the method then
                // falls through to the empty default.
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }

            // The fallback covers both the missing file and the failed read, so callers can use
            // the result directly.
            if (settings == null)
                settings = new Settings();

            return settings;
        }

        /// <summary>
        /// Loads the settings from disk on each call and returns the largest Entry.ID, or 0 when
        /// there are no entries; for IDs 3, 7 and 5 it returns 7.
        /// </summary>
        public int GetMaxSettingID()
        {
            int maxID = 0;

            try
            {
                Settings settings = GetSetting();

                // Entries has a public setter, so the list is checked for null before it is
                // walked.
                if (settings != null && settings.Entries != null)
                {
                    foreach (Entry entry in settings.Entries)
                    {
                        // Starting maxID at 0 means entries with zero or negative IDs never raise
                        // the result.
                        if (entry.ID > maxID)
                        {
                            maxID = entry.ID;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }

            return maxID;
        }

        /// <summary>
        /// Writes each readable property of a world object both to chat, one line at a time, and to
        /// a new XML file in the dump folder. The two outputs are built in the same order.
        /// </summary>
        public void DumpWorldObject(WorldObject obj)
        {
            try
            {
                // This header line is shown before the file is created, so it appears even when
                // creating the file fails.
                AppFunctions.AddChatText("***Dump***");

                // A null obj throws at the first property read, after this file has been created,
                // so the catch below reports it.
                using (FileStream stream = File.Create(GetDumpFolder() + DateTime.Now.Ticks + ".xml"))
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = new System.Text.UTF8Encoding(false);
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.Indent = true;

                    using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("WorldObject");

                        AppFunctions.AddChatText(string.Format("ID: {0}", obj.Id));
                        writer.WriteStartElement("ID");
                        writer.WriteString(obj.Id.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("Name: {0}", obj.Name));
                        writer.WriteStartElement("Name");
                        writer.WriteString(obj.Name == null ? string.Empty : obj.Name);
                        writer.WriteEndElement();

                        // List sections such as active spells and the key collections are written
                        // only when non-empty, so their wrapper elements are absent for objects
                        // without entries.
                        if (obj.ActiveSpellCount > 0)
                        {
                            writer.WriteStartElement("ActiveSpells");
                            AppFunctions.AddChatText("***ActiveSpells***");

                            for (int i = 0; i < obj.ActiveSpellCount; i++)
                            {
                                AppFunctions.AddChatText(string.Format("Spell: {0}", obj.ActiveSpell(i)));
                                writer.WriteStartElement("Spell");
                                writer.WriteString(obj.ActiveSpell(i).ToString());
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        AppFunctions.AddChatText(string.Format("Behavior: {0}", obj.Behavior));
                        writer.WriteStartElement("Behavior");
                        writer.WriteString(obj.Behavior.ToString());
                        writer.WriteEndElement();

                        if (obj.BoolKeys.Count > 0)
                        {
                            writer.WriteStartElement("BoolKeys");
                            AppFunctions.AddChatText("***BoolKeys***");

                            foreach (int i in obj.BoolKeys)
                            {
                                // Each stored integer key is cast to the matching Decal enum, so a
                                // key with a named member prints by name and any other key prints
                                // as its number.
                                BoolValueKey key = (BoolValueKey)i;
                                // The value is read with false as the default argument passed to
                                // Values.
                                AppFunctions.AddChatText(string.Format("Key: {0}, {1}", key, obj.Values(key, false)));
                                writer.WriteStartElement("Key");

                                writer.WriteStartElement("Bool");
                                writer.WriteString(key.ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values(key, false).ToString());
                                writer.WriteEndElement();

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        AppFunctions.AddChatText(string.Format("Category: {0}", obj.Category));
                        writer.WriteStartElement("Category");
                        writer.WriteString(obj.Category.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("Container: {0}", obj.Container));
                        writer.WriteStartElement("Container");
                        writer.WriteString(obj.Container.ToString());
                        writer.WriteEndElement();

                        // Groups the EastWest and NorthSouth values from Coordinates() under one
                        // element, and the chat gets a matching section header.
                        writer.WriteStartElement("Coordinates");
                        AppFunctions.AddChatText("***Coordinates***");

                        AppFunctions.AddChatText(string.Format("EastWest: {0}", obj.Coordinates().EastWest));
                        writer.WriteStartElement("EastWest");
                        writer.WriteString(obj.Coordinates().EastWest.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("NorthSouth: {0}", obj.Coordinates().NorthSouth));
                        writer.WriteStartElement("NorthSouth");
                        writer.WriteString(obj.Coordinates().NorthSouth.ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        if (obj.DoubleKeys.Count > 0)
                        {
                            writer.WriteStartElement("DoubleKeys");
                            AppFunctions.AddChatText("***DoubleKeys***");

                            foreach (int i in obj.DoubleKeys)
                            {
                                DoubleValueKey key = (DoubleValueKey)i;
                                // Double values are read with -1d as the default argument.
                                AppFunctions.AddChatText(string.Format("Key: {0}, {1}", key, obj.Values(key, -1d)));
                                writer.WriteStartElement("Key");

                                writer.WriteStartElement("Double");
                                writer.WriteString(key.ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values(key, -1d).ToString());
                                writer.WriteEndElement();

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        AppFunctions.AddChatText(string.Format("GameDataFlags1: {0}", obj.GameDataFlags1));
                        writer.WriteStartElement("GameDataFlags1");
                        writer.WriteString(obj.GameDataFlags1.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("HasIdData: {0}", obj.HasIdData));
                        writer.WriteStartElement("HasIdData");
                        writer.WriteString(obj.HasIdData.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("Icon: {0}", obj.Icon));
                        writer.WriteStartElement("Icon");
                        writer.WriteString(obj.Icon.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("LastIdTime: {0}", obj.LastIdTime));
                        writer.WriteStartElement("LastIdTime");
                        writer.WriteString(obj.LastIdTime.ToString());
                        writer.WriteEndElement();

                        if (obj.LongKeys.Count > 0)
                        {
                            writer.WriteStartElement("LongKeys");
                            AppFunctions.AddChatText("***LongKeys***");

                            foreach (int i in obj.LongKeys)
                            {
                                LongValueKey key = (LongValueKey)i;
                                // Long values are read with -1 as the default argument.
                                AppFunctions.AddChatText(string.Format("Key: {0}, {1}", key, obj.Values(key, -1)));
                                writer.WriteStartElement("Key");

                                writer.WriteStartElement("Long");
                                writer.WriteString(key.ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values(key, -1).ToString());
                                writer.WriteEndElement();

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        AppFunctions.AddChatText(string.Format("PhysicsDataFlags: {0}", obj.PhysicsDataFlags));
                        writer.WriteStartElement("PhysicsDataFlags");
                        writer.WriteString(obj.PhysicsDataFlags.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("ObjectClass: {0}", obj.ObjectClass));
                        writer.WriteStartElement("ObjectClass");
                        writer.WriteString(obj.ObjectClass.ToString());
                        writer.WriteEndElement();

                        // Groups the X, Y and Z values from RawCoordinates() in the same way as
                        // the Coordinates element above.
                        writer.WriteStartElement("RawCoordinates");
                        AppFunctions.AddChatText("***RawCoordinates***");

                        AppFunctions.AddChatText(string.Format("X: {0}", obj.RawCoordinates().X));
                        writer.WriteStartElement("X");
                        writer.WriteString(obj.RawCoordinates().X.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("Y: {0}", obj.RawCoordinates().Y));
                        writer.WriteStartElement("Y");
                        writer.WriteString(obj.RawCoordinates().Y.ToString());
                        writer.WriteEndElement();

                        AppFunctions.AddChatText(string.Format("Z: {0}", obj.RawCoordinates().Z));
                        writer.WriteStartElement("Z");
                        writer.WriteString(obj.RawCoordinates().Z.ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        if (obj.StringKeys.Count > 0)
                        {
                            writer.WriteStartElement("StringKeys");
                            AppFunctions.AddChatText("***StringKeys***");

                            foreach (int i in obj.StringKeys)
                            {
                                StringValueKey key = (StringValueKey)i;
                                // String values are read with String.Empty as the default
                                // argument.
                                AppFunctions.AddChatText(string.Format("Key: {0}, {1}", key, obj.Values(key, String.Empty)));
                                writer.WriteStartElement("Key");

                                writer.WriteStartElement("String");
                                writer.WriteString(key.ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("Value");
                                // A null result is replaced by an empty string before it is
                                // written.
                                writer.WriteString(obj.Values(key, String.Empty) == null ? String.Empty : obj.Values(key, String.Empty));
                                writer.WriteEndElement();

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        if (obj.SpellCount > 0)
                        {
                            // This wrapper is named SpellCount but holds one Spell element for
                            // each index below SpellCount.
                            writer.WriteStartElement("SpellCount");
                            AppFunctions.AddChatText("***SpellCount***");

                            for (int i = 0; i < obj.SpellCount; i++)
                            {
                                AppFunctions.AddChatText(string.Format("Spell: {0}", obj.Spell(i)));
                                writer.WriteStartElement("Spell");
                                writer.WriteString(obj.Spell(i).ToString());
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        AppFunctions.AddChatText(string.Format("Type: {0}", obj.Type));
                        writer.WriteStartElement("Type");
                        writer.WriteString(obj.Type.ToString());
                        writer.WriteEndElement();

                        // Closes the WorldObject root before the document ends; disposing the
                        // writer and stream then flushes the file.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through leaves the file holding what had been written so far,
                // since the using blocks still dispose the writer and stream; the error goes to
                // chat and to an exception report.
                CoreManager.Current.Actions.AddChatText("[Radar] Exception: " + ex.Message, 5);
                RecordException(ex);
            }
        }
    }
}
