/*
 * Stores radar settings in a single XML file under the user's Personal folder: a list of entries
 * under /Settings/Entries and per-player window settings under /Settings/Players, keyed by server
 * and player name. Each method that reads or writes settings loads the file afresh into a new
 * XmlDocument, works on it and, when it changed something, saves the whole document back. The
 * class therefore keeps no state beyond the file path, and no two calls share an in-memory copy.
 * Most failures are caught where they happen, shown in the game chat through AddChatText, written
 * to their own XML file by RecordException, and answered with a fallback result. DumpWorldObject
 * writes a game object's properties both to chat and to a new XML file in a Dump folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using Decal.Adapter.Wrappers;

namespace Commander.Radar.Data {

    /// <summary>
    /// Encapsulates storage of settings in XML.
    /// </summary>
    public class XMLRepository {

        #region fields

        /// <summary>
        /// Full path of Setting.xml, fixed once in the constructor; every settings method reads and
        /// rewrites this one file.
        /// </summary>
        private string SettingFile;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes an instance of the XMLRepository class.
        /// </summary>
        public XMLRepository() {
            // GetSettingFolder creates the folder when needed and returns a path ending in a
            // backslash, so the file name can be appended directly.
            this.SettingFile = this.GetSettingFolder() + "Setting.xml";
        }

        #endregion
        
        #region methods

        #region public

        /// <summary>
        /// Adds an entry to the repository.
        /// </summary>
        /// <param name="Obj">
        /// The entry to add to the repository.
        /// </param>
        /// <returns>
        /// The ID of the added entry if added, or -1 if not added.
        /// </returns>
        public int AddEntry(Entry Obj) {
            // Stays -1 when Obj is null, so a null argument leaves the file untouched and reports
            // failure.
            var result = -1;
            try {
                if (Obj != null) {
                    var doc = new XmlDocument();
                    // A missing file leaves doc empty, and the next block turns it into a fresh
                    // document.
                    if (File.Exists(this.SettingFile)) {
                        doc.Load(this.SettingFile);
                    }
                    if (doc.DocumentElement == null) {
                        var dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                        // With no root yet, root is null, and InsertBefore with a null reference
                        // node appends. The declaration therefore goes in first and the Settings
                        // root follows it.
                        var root = doc.DocumentElement;
                        doc.InsertBefore(dec, root);
                        doc.AppendChild(doc.CreateNode(XmlNodeType.Element, "Settings", string.Empty));
                    }
                    // Looked up only after the root is ensured, so DocumentElement below is not
                    // null when Entries has to be created.
                    var entriesNode = doc.SelectSingleNode("/Settings/Entries");
                    if (entriesNode == null) {
                        // AppendChild returns the added node. Appending it again to the same
                        // parent only moves it to the end, so a single Entries element results.
                        entriesNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Entries", string.Empty));
                        doc.DocumentElement.AppendChild(entriesNode);
                    }
                    // The Entry element and its four children are created from doc, the document
                    // they are appended into, as XmlDocument requires.
                    var entryNode = doc.CreateNode(XmlNodeType.Element, "Entry", string.Empty);
                    var idNode = doc.CreateNode(XmlNodeType.Element, "ID", string.Empty);
                    var nameNode = doc.CreateNode(XmlNodeType.Element, "Name", string.Empty);
                    var exactMatchNode = doc.CreateNode(XmlNodeType.Element, "ExactMatch", string.Empty);
                    var objectClassNode = doc.CreateNode(XmlNodeType.Element, "ObjectClass", string.Empty);

                    // GetNextID reads the saved file, not this doc. Both hold the same entries
                    // because nothing is saved until below. With stored IDs 3 and 7 it returns 8;
                    // with none it returns 1.
                    result = this.GetNextID();
                    idNode.InnerText = result.ToString();
                    // A null Name or ObjectClass is stored as empty text, so GetEntries reads a
                    // non-null string back.
                    nameNode.InnerText = Obj.Name != null ? Obj.Name : string.Empty;
                    // bool.ToString writes True or False, which Convert.ToBoolean in GetEntries
                    // accepts.
                    exactMatchNode.InnerText = Obj.ExactMatch.ToString();
                    objectClassNode.InnerText = Obj.ObjectClass != null ? Obj.ObjectClass : string.Empty;

                    // Children go in ID, Name, ExactMatch, ObjectClass order. Readers look them up
                    // by element name, so the order only affects how the file reads.
                    entriesNode.AppendChild(entryNode);
                    entryNode.AppendChild(idNode);
                    entryNode.AppendChild(nameNode);
                    entryNode.AppendChild(exactMatchNode);
                    entryNode.AppendChild(objectClassNode);

                    // Only after this save does the new entry exist for later calls, including the
                    // next GetNextID.
                    doc.Save(this.SettingFile);
                }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
                // Reset to -1 even though result may already hold the new ID, so a caller only
                // receives an ID when the save did not throw.
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Removes the first Entry whose ID child equals Id and saves the file. Returns true only
        /// when such an entry was found and removed. Returns false when the file, the Entries
        /// element or the entry is missing, or on any error.
        /// </summary>
        public bool DeleteEntry(int Id) {
            var result = false;
            try {
                var doc = new XmlDocument();
                if (File.Exists(this.SettingFile)) {
                    doc.Load(this.SettingFile);
                }
                // On an empty document both lookups return null, which sends a missing file
                // straight to the false result.
                var entriesNode = doc.SelectSingleNode("/Settings/Entries");
                // In XPath, ID={0} converts the ID element's text to a number before comparing, so
                // text such as 05 still matches Id 5. Id is an int, so it needs no quoting.
                var deleteNode = doc.SelectSingleNode(string.Format("/Settings/Entries/Entry[ID={0}]", Id));
                // The file is rewritten only when something was removed; a failed lookup leaves it
                // as it was.
                if (entriesNode != null && deleteNode != null) {
                    entriesNode.RemoveChild(deleteNode);
                    doc.Save(this.SettingFile);
                    result = true;
                }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            return result;
        }

        /// <summary>
        /// Saves Radar settings by Server and Player Name
        /// </summary>
        /// <param name="Obj">
        /// The settings to save to the repository.
        /// </param>
        /// <returns>
        /// True if the settings are saved, otherwise false.
        /// </returns>
        public bool SaveUI(UI Obj) {
            var result = false;
            // Nothing is saved while PlayerName equals LoginNotComplete in any letter case. A null
            // Obj, ServerName or PlayerName also returns false without touching the file.
            if (Obj != null && !"LoginNotComplete".Equals(Obj.PlayerName, StringComparison.OrdinalIgnoreCase)) {
                try {
                    if (Obj != null && Obj.ServerName != null && Obj.PlayerName != null) {
                        var doc = new XmlDocument();
                        if (File.Exists(this.SettingFile)) {
                            doc.Load(this.SettingFile);
                        }
                        if (doc.DocumentElement == null) {
                            var dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                            // Same first-write setup as in AddEntry: the declaration goes in
                            // first, then the Settings root.
                            var root = doc.DocumentElement;
                            doc.InsertBefore(dec, root);
                            doc.AppendChild(doc.CreateNode(XmlNodeType.Element, "Settings", string.Empty));
                        }
                        // Get the player names node, create if it does not exist.
                        var playersNode = doc.SelectSingleNode("/Settings/Players");
                        // Get the player UI node, create if it does not exist.
                        var playerNode = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]", XPathLiteral(Obj.ServerName), XPathLiteral(Obj.PlayerName)));
                        // Make sure player names node exists
                        if (playersNode == null) {
                            // Created only when absent. The second AppendChild to the same parent
                            // just moves the node to the end.
                            playersNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Players", string.Empty));
                            doc.DocumentElement.AppendChild(playersNode);
                        }
                        // Make sure player UI node exists
                        if (playerNode == null) {
                            // The new Player is appended under the root first. The AppendChild
                            // onto playersNode below then moves it, because adding a node that is
                            // already in the tree removes it from its old place.
                            playerNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Player", string.Empty));
                            // Name and Server are the attributes the lookup above matches on, so
                            // the next save for the same pair finds and reuses this node.
                            var playerNameAttribute = doc.CreateAttribute("Name");
                            playerNameAttribute.Value = Obj.PlayerName;
                            playerNode.Attributes.Append(playerNameAttribute);
                            var serverNameAttribute = doc.CreateAttribute("Server");
                            serverNameAttribute.Value = Obj.ServerName;
                            playerNode.Attributes.Append(serverNameAttribute);
                            playersNode.AppendChild(playerNode);
                        }
                        // Get the existing player UI settings
                        var widthNode = playerNode.SelectSingleNode("Width");
                        // These paths are relative to playerNode, so each finds that player's own
                        // child and not another player's.
                        var heightNode = playerNode.SelectSingleNode("Height");
                        var xNode = playerNode.SelectSingleNode("X");
                        var yNode = playerNode.SelectSingleNode("Y");
                        var usePointerNode = playerNode.SelectSingleNode("UsePointer");
                        var useMarkersNode = playerNode.SelectSingleNode("UseMarkers");
                        var useAlertsNode = playerNode.SelectSingleNode("UseAlerts");
                        // Make sure player UI settings exist
                        if (widthNode == null) {
                            // Each missing setting is created under the root and moved into
                            // playerNode by the next line, the same move as for Player. Existing
                            // elements are reused, so repeated saves keep one element per setting.
                            widthNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Width", string.Empty));
                            playerNode.AppendChild(widthNode);
                        }
                        if (heightNode == null) {
                            heightNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Height", string.Empty));
                            playerNode.AppendChild(heightNode);
                        }
                        if (xNode == null) {
                            xNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "X", string.Empty));
                            playerNode.AppendChild(xNode);
                        }
                        if (yNode == null) {
                            yNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "Y", string.Empty));
                            playerNode.AppendChild(yNode);
                        }
                        if (usePointerNode == null) {
                            usePointerNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "UsePointer", string.Empty));
                            playerNode.AppendChild(usePointerNode);
                        }
                        if (useMarkersNode == null) {
                            useMarkersNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "UseMarkers", string.Empty));
                            playerNode.AppendChild(useMarkersNode);
                        }
                        if (useAlertsNode == null) {
                            useAlertsNode = doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, "UseAlerts", string.Empty));
                            playerNode.AppendChild(useAlertsNode);
                        }
                        // Save setting values in the player UI node
                        widthNode.InnerText = Obj.Width.ToString();
                        // Values are stored as ToString text: decimal for ints, True or False for
                        // booleans. GetUI parses them back with Convert.ToInt32 and
                        // Convert.ToBoolean.
                        heightNode.InnerText = Obj.Height.ToString();
                        xNode.InnerText = Obj.X.ToString();
                        yNode.InnerText = Obj.Y.ToString();
                        usePointerNode.InnerText = Obj.UsePointer.ToString();
                        useMarkersNode.InnerText = Obj.UseMarkers.ToString();
                        useAlertsNode.InnerText = Obj.UseAlerts.ToString();
                        // Rewrites the whole file, keeping the Entries list and the other players'
                        // settings that were loaded above.
                        doc.Save(this.SettingFile);
                        result = true;
                    }
                }
                catch (Exception ex) {
                    this.AddChatText(string.Format("Exception: {0}", ex.Message));
                    this.RecordException(ex);
                    // Any load, lookup or save failure returns false after being reported in chat
                    // and recorded.
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets all the radar settings for a given Server
        /// and Player Name
        /// </summary>
        /// <param name="ServerName">Name of the Server</param>
        /// <param name="PlayerName">Name of the Player</param>
        /// <returns>
        /// Settings for the server and player.
        /// </returns>
        public UI GetUI(string ServerName, string PlayerName) {
            // Starts from a new UI, whose properties are 0, false and null until set. ServerName
            // and PlayerName stay null in the result, and a missing file returns this object
            // unchanged.
            var result = new UI();
            try {
                var doc = new XmlDocument();
                if (File.Exists(this.SettingFile)) {
                    doc.Load(this.SettingFile);
                    // Each setting gets its own full XPath to that player's child element,
                    // matching the Server and Name attributes exactly and case-sensitively.
                    var node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/Width", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    // A missing element gives 0. Text that is not an integer throws, and the catch
                    // below keeps whatever was read so far.
                    result.Width = node != null ? Convert.ToInt32(node.InnerText) : 0;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/Height", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    result.Height = node != null ? Convert.ToInt32(node.InnerText) : 0;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/X", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    result.X = node != null ? Convert.ToInt32(node.InnerText) : 0;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/Y", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    result.Y = node != null ? Convert.ToInt32(node.InnerText) : 0;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/UsePointer", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    // When the file exists, a missing UsePointer or UseMarkers element reads as
                    // true.
                    result.UsePointer = node != null ? Convert.ToBoolean(node.InnerText) : true;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/UseMarkers", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    result.UseMarkers = node != null ? Convert.ToBoolean(node.InnerText) : true;

                    node = doc.SelectSingleNode(string.Format("/Settings/Players/Player[@Server={0} and @Name={1}]/UseAlerts", XPathLiteral(ServerName), XPathLiteral(PlayerName)));
                    // UseAlerts alone falls back to false when its element is missing.
                    result.UseAlerts = node != null ? Convert.ToBoolean(node.InnerText) : false;
                }
            }
            catch (Exception ex) {
                // For example, if Height holds abc, Width keeps the value already read, while
                // Height and every later property stay at the new UI's initial values.
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            return result;
        }
        
        /// <summary>
        /// Gets all the entries in the repository.
        /// </summary>
        /// <returns>
        /// A collection of entries.
        /// </returns>
        public Entry[] GetEntries() {
            // A missing file leaves doc empty, so the loop finds nothing and an empty array is
            // returned.
            var result = new List<Entry>();
            try {
                var doc = new XmlDocument();
                if (File.Exists(this.SettingFile)) {
                    doc.Load(this.SettingFile);
                }
                // This path is relative to the document node, so it matches the same Entry
                // elements as /Settings/Entries/Entry.
                foreach (XmlNode n in doc.SelectNodes("Settings/Entries/Entry")) {
                    try {
                        var entry = new Entry();
                        // A missing ID child gives -1. ID or ExactMatch text that does not parse
                        // throws and skips only this entry.
                        entry.ID = n.SelectSingleNode("ID") != null ? Convert.ToInt32(n.SelectSingleNode("ID").InnerText) : -1;

                        entry.Name = n.SelectSingleNode("Name") != null ? n.SelectSingleNode("Name").InnerText : string.Empty;

                        entry.ObjectClass = n.SelectSingleNode("ObjectClass") != null ? n.SelectSingleNode("ObjectClass").InnerText : string.Empty;
                        entry.ExactMatch = n.SelectSingleNode("ExactMatch") != null ? Convert.ToBoolean(n.SelectSingleNode("ExactMatch").InnerText) : false;

                        result.Add(entry);
                    }
                    catch (Exception ex) {
                        // A skipped entry is recorded to a file but not shown in chat, and the
                        // loop goes on with the next Entry.
                        this.RecordException(ex);
                    }
                }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            // Sorted by Name using string.CompareTo, which is culture-sensitive. Name is never
            // null here because missing elements read as empty. List.Sort is not stable, so
            // entries with equal names may come back in any order.
            result.Sort((Entry x, Entry y) => x.Name.CompareTo(y.Name));
            return result.ToArray();
        }

        /// <summary>
        /// Records exception messages to the repository.
        /// </summary>
        /// <param name="ex">
        /// The exception to record.
        /// </param>
        public void RecordException(Exception ex) {
            // Each exception gets its own file in the Exception folder, named by
            // DateTime.Now.Ticks. File.Create replaces any file that already has that name.
            var fileName = this.GetExceptionFolder() + DateTime.Now.Ticks + ".xml";
            // Any failure inside this try is swallowed by the empty catch below, so writing the
            // record does not throw to the caller or report to chat.
            try {
                using (FileStream fs = File.Create(fileName)) {
                    var settings = new XmlWriterSettings();
                    // UTF-8 without a byte order mark.
                    settings.Encoding = new UTF8Encoding(false);
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.Indent = true;
                    // The writer sits inside the FileStream using block, so it is disposed and
                    // flushed before the stream is closed.
                    using (var writer = XmlWriter.Create(fs, settings)) {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("Exception");
                        writer.WriteStartElement("EventTime");
                        // The g format gives the current culture's short date followed by short
                        // time.
                        writer.WriteString(DateTime.Now.ToString("g"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("HelpLink");
                        // A null property is written as an empty element; other values are trimmed
                        // first.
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
                        // GetBaseException returns ex itself when there is no inner exception.
                        // BaseException is therefore written only for chained exceptions, and it
                        // holds the innermost one. Exceptions between the outer and the innermost
                        // are not recorded.
                        if (!ex.Equals(ex.GetBaseException())) {
                            var baseException = ex.GetBaseException();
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
                            // Closes BaseException; the next end closes the Exception root.
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }
            }
            catch {

            }
        }

        /// <summary>
        /// Dumps object properties to XML.
        /// </summary>
        /// <param name="obj">
        /// The object to dump.
        /// </param>
        public void DumpWorldObject(WorldObject obj) { 
            // Each property is sent to chat and written to a new Ticks-named file in the Dump
            // folder, in the same fixed order. A failure, including a null obj, is reported and
            // recorded, and the file already created stays in the folder.
            try {
                this.AddChatText("***Dump***");
                // Create the file
                using (var fs = File.Create(this.GetDumpFolder() + DateTime.Now.Ticks + ".xml")) {
                    var settings = new XmlWriterSettings();
                    settings.Encoding = new UTF8Encoding(false);
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.Indent = true;
                    using (var writer = XmlWriter.Create(fs, settings)) {
                        writer.WriteStartDocument();
                        // WorldObject is the single root element; every property below is a direct
                        // child of it, or of a group element.
                        writer.WriteStartElement("WorldObject");
                        // ID
                        this.AddChatText(string.Format("ID: {0}", obj.Id));
                        writer.WriteStartElement("ID");
                        writer.WriteString(obj.Id.ToString());
                        writer.WriteEndElement();
                        // Name
                        this.AddChatText(string.Format("Name: {0}", obj.Name));
                        writer.WriteStartElement("Name");
                        writer.WriteString(obj.Name == null ? string.Empty : obj.Name);
                        writer.WriteEndElement();
                        // ActiveSpellCount
                        if (obj.ActiveSpellCount > 0) {
                            // Written only when there are active spells, each as its own Spell
                            // element in index order.
                            writer.WriteStartElement("ActiveSpells");
                            this.AddChatText("***ActiveSpells***");
                            for (var i = 0; i < obj.ActiveSpellCount; i++) {
                                this.AddChatText(string.Format("Spell: {0}", obj.ActiveSpell(i)));
                                writer.WriteStartElement("Spell");
                                writer.WriteString(obj.ActiveSpell(i).ToString());
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        // Behavior
                        this.AddChatText(string.Format("Behavior: {0}", obj.Behavior));
                        writer.WriteStartElement("Behavior");
                        writer.WriteString(obj.Behavior.ToString());
                        writer.WriteEndElement();
                        // BoolKeys
                        if (obj.BoolKeys.Count > 0) {
                            // Key groups with no keys are left out of the file entirely rather
                            // than written as empty elements.
                            writer.WriteStartElement("BoolKeys");
                            this.AddChatText("***BoolKeys***");
                            // Keys are enumerated as ints and cast to the matching enum. The
                            // element text is the enum name when one is defined, and the number
                            // otherwise.
                            foreach (int key in obj.BoolKeys) {
                                // Values is given a fallback of false here, -1 for double and long
                                // keys, and an empty string for string keys.
                                this.AddChatText(string.Format("Key: {0}, {1}", (BoolValueKey)key, obj.Values((BoolValueKey)key, false)));
                                writer.WriteStartElement("Key");
                                writer.WriteStartElement("Bool");
                                writer.WriteString(((BoolValueKey)key).ToString());
                                writer.WriteEndElement();
                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values((BoolValueKey)key, false).ToString());
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        // Category
                        this.AddChatText(string.Format("Category: {0}", obj.Category));
                        writer.WriteStartElement("Category");
                        writer.WriteString(obj.Category.ToString());
                        writer.WriteEndElement();
                        // Container
                        this.AddChatText(string.Format("Container: {0}", obj.Container));
                        writer.WriteStartElement("Container");
                        writer.WriteString(obj.Container.ToString());
                        writer.WriteEndElement();
                        // Coordinates
                        writer.WriteStartElement("Coordinates");
                        this.AddChatText("***Coordinates***");
                        // EastWest and NorthSouth are nested under the one Coordinates element
                        // opened above.
                        this.AddChatText(string.Format("EastWest: {0}", obj.Coordinates().EastWest));
                        writer.WriteStartElement("EastWest");
                        writer.WriteString(obj.Coordinates().EastWest.ToString());
                        writer.WriteEndElement();
                        this.AddChatText(string.Format("NorthSouth: {0}", obj.Coordinates().NorthSouth));
                        writer.WriteStartElement("NorthSouth");
                        writer.WriteString(obj.Coordinates().NorthSouth.ToString());
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // DoubleKeys
                        if (obj.DoubleKeys.Count > 0) {
                            writer.WriteStartElement("DoubleKeys");
                            this.AddChatText("***DoubleKeys***");
                            foreach (int key in obj.DoubleKeys) {
                                this.AddChatText(string.Format("Key: {0}, {1}", (DoubleValueKey)key, obj.Values((DoubleValueKey)key, -1d)));
                                writer.WriteStartElement("Key");
                                writer.WriteStartElement("Double");
                                writer.WriteString(((DoubleValueKey)key).ToString());
                                writer.WriteEndElement();
                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values((DoubleValueKey)key, -1d).ToString());
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        // GameDataFlags1
                        this.AddChatText(string.Format("GameDataFlags1: {0}", obj.GameDataFlags1));
                        writer.WriteStartElement("GameDataFlags1");
                        writer.WriteString(obj.GameDataFlags1.ToString());
                        writer.WriteEndElement();
                        // HasIdData
                        this.AddChatText(string.Format("HasIdData: {0}", obj.HasIdData));
                        writer.WriteStartElement("HasIdData");
                        writer.WriteString(obj.HasIdData.ToString());
                        writer.WriteEndElement();
                        // Icon
                        this.AddChatText(string.Format("Icon: {0}", obj.Icon));
                        writer.WriteStartElement("Icon");
                        writer.WriteString(obj.Icon.ToString());
                        writer.WriteEndElement();
                        // LastIdTime
                        this.AddChatText(string.Format("LastIdTime: {0}", obj.LastIdTime));
                        writer.WriteStartElement("LastIdTime");
                        writer.WriteString(obj.LastIdTime.ToString());
                        writer.WriteEndElement();
                        // LongKeys
                        if (obj.LongKeys.Count > 0) {
                            writer.WriteStartElement("LongKeys");
                            this.AddChatText("***LongKeys***");
                            foreach (int key in obj.LongKeys) {
                                this.AddChatText(string.Format("Key: {0}, {1}", (LongValueKey)key, obj.Values((LongValueKey)key, -1)));
                                writer.WriteStartElement("Key");
                                writer.WriteStartElement("Long");
                                writer.WriteString(((LongValueKey)key).ToString());
                                writer.WriteEndElement();
                                writer.WriteStartElement("Value");
                                writer.WriteString(obj.Values((LongValueKey)key, -1).ToString());
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        // PhysicsDataFlags
                        this.AddChatText(string.Format("PhysicsDataFlags: {0}", obj.PhysicsDataFlags));
                        writer.WriteStartElement("PhysicsDataFlags");
                        writer.WriteString(obj.PhysicsDataFlags.ToString());
                        writer.WriteEndElement();
                        // ObjectClass
                        this.AddChatText(string.Format("ObjectClass: {0}", obj.ObjectClass));
                        writer.WriteStartElement("ObjectClass");
                        writer.WriteString(obj.ObjectClass.ToString());
                        writer.WriteEndElement();
                        // RawCoordinates
                        writer.WriteStartElement("RawCoordinates");
                        // X, Y and Z are nested under one RawCoordinates element, like Coordinates
                        // above.
                        this.AddChatText("***RawCoordinates***");
                        this.AddChatText(string.Format("X: {0}", obj.RawCoordinates().X));
                        writer.WriteStartElement("X");
                        writer.WriteString(obj.RawCoordinates().X.ToString());
                        writer.WriteEndElement();
                        this.AddChatText(string.Format("Y: {0}", obj.RawCoordinates().Y));
                        writer.WriteStartElement("Y");
                        writer.WriteString(obj.RawCoordinates().Y.ToString());
                        writer.WriteEndElement();
                        this.AddChatText(string.Format("Z: {0}", obj.RawCoordinates().Z));
                        writer.WriteStartElement("Z");
                        writer.WriteString(obj.RawCoordinates().Z.ToString());
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // StringKeys
                        if (obj.StringKeys.Count > 0) {
                            writer.WriteStartElement("StringKeys");
                            this.AddChatText("***StringKeys***");
                            foreach (int key in obj.StringKeys) {
                                this.AddChatText(string.Format("Key: {0}, {1}", (StringValueKey)key, obj.Values((StringValueKey)key, string.Empty)));
                                writer.WriteStartElement("Key");
                                writer.WriteStartElement("String");
                                writer.WriteString(((StringValueKey)key).ToString());
                                writer.WriteEndElement();
                                writer.WriteStartElement("Value");
                                // A null string value is written as empty text.
                                writer.WriteString(obj.Values((StringValueKey)key, string.Empty) == null ? string.Empty : obj.Values((StringValueKey)key, string.Empty));
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        if (obj.SpellCount > 0) {
                            // The element named SpellCount holds the list of Spell elements, not a
                            // count.
                            writer.WriteStartElement("SpellCount");
                            this.AddChatText("***SpellCount***");
                            for (var i = 0; i < obj.SpellCount; i++) {
                                this.AddChatText(string.Format("Spell: {0}", obj.Spell(i)));
                                writer.WriteStartElement("Spell");
                                writer.WriteString(obj.Spell(i).ToString());
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        this.AddChatText(string.Format("Type: {0}", obj.Type));
                        writer.WriteStartElement("Type");
                        writer.WriteString(obj.Type.ToString());
                        writer.WriteEndElement();
                        // Closes WorldObject; the using blocks then flush the writer and close the
                        // file.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
        }

        #endregion

        #region private

        /// <summary>
        /// Gets the next incremental value
        /// to assign as a persistent ID for
        /// repository entries.
        /// </summary>
        /// <returns>
        /// The next incremental value to use.
        /// </returns>
        private int GetNextID() {
            // Starts at 0, so an empty or missing file yields 1. Only IDs above 0 can raise it, so
            // the -1 given for a missing ID element does not count.
            var result = 0;
            try {
                
                var doc = new XmlDocument();
                if (File.Exists(this.SettingFile)) {
                    doc.Load(this.SettingFile);
                }
                foreach (XmlNode n in doc.SelectNodes("Settings/Entries/Entry")) {
                    try {
                        // An ID that is not numeric throws here. It is reported, and the loop
                        // moves on to the next entry.
                        var id = n.SelectSingleNode("ID") != null ? Convert.ToInt32(n.SelectSingleNode("ID").InnerText) : -1;
                        result = id > result ? id : result;
                    }
                    catch (Exception ex) {
                        this.AddChatText(string.Format("Exception: {0}", ex.Message));
                        this.RecordException(ex);
                    }
                }
                
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            // The largest stored ID plus one; for example, IDs 2, 9 and 4 give 10. Gaps below the
            // largest ID are not reused.
            return result + 1;
        }

        /// <summary>
        /// Gets the setting folder.
        /// </summary>
        /// <returns>
        /// The setting folder path.
        /// </returns>
        private string GetSettingFolder() {
            // Personal is the user's documents folder. The trailing backslash makes FullName end
            // with a separator, so callers can append a file name.
            var dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Decal Plugins\Commander\Radar\");
            try {
                if (!dir.Exists) { dir.Create(); }
            }
            catch (Exception ex) {
                // A failure to create the folder is reported, but the path is returned anyway.
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            return dir.FullName;
        }

        /// <summary>
        /// Gets the exception folder.
        /// </summary>
        /// <returns>
        /// The exception folder path.
        /// </returns>
        private string GetExceptionFolder() {
            // Same pattern as GetSettingFolder, one level deeper, for the files written by
            // RecordException.
            var dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Decal Plugins\Commander\Radar\Exception\");
            try {
                if (!dir.Exists) { dir.Create(); }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            return dir.FullName;
        }

        /// <summary>
        /// Folder for DumpWorldObject files, created on first use like the other folders.
        /// </summary>
        private string GetDumpFolder() {
            var dir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Decal Plugins\Commander\Radar\Dump\");
            try {
                if (!dir.Exists) { dir.Create(); }
            }
            catch (Exception ex) {
                this.AddChatText(string.Format("Exception: {0}", ex.Message));
                this.RecordException(ex);
            }
            return dir.FullName;
        }

        /// <summary>
        /// Builds an XPath string literal for a value.
        /// </summary>
        /// <param name="value">
        /// The value to quote.
        /// </param>
        /// <returns>
        /// The quoted XPath expression.
        /// </returns>
        private static string XPathLiteral(string value) {
            // XPath 1.0 literals have no escape character, so the delimiter is chosen to suit the
            // value. Null becomes the empty literal, which matches only empty attribute values.
            if (value == null) { return "\"\""; }
            // A value with no double quote, such as Bob, is wrapped in double quotes.
            if (!value.Contains("\"")) { return "\"" + value + "\""; }
            // A value with double quotes but no single quote is wrapped in single quotes instead.
            if (!value.Contains("'")) { return "'" + value + "'"; }
            // With both kinds of quote, each double quote is split out as a single-quoted piece
            // and the pieces are joined by concat: a"b'c becomes concat("a", '"', "b'c").
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// Writes message to chat window.
        /// </summary>
        /// <param name="Message">
        /// The message to write.
        /// </param>
        public void AddChatText(string Message) {
            // Prefixes each message with [Radar] and passes 5 as the second argument to the Decal
            // chat call.
            try {
                Decal.Adapter.CoreManager.Current.Actions.AddChatText(string.Format("[Radar] {0}", Message), 5);
            }
            catch (Exception ex) {
                // A failed chat write is recorded to a file through a new repository instance
                // rather than shown.
                new XMLRepository().RecordException(ex);
            }
        }

        #endregion

        #endregion
    }
}
