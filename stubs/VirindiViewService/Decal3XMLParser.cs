// Stand-in for the Virindi view service's parser of Decal 3 view XML (the HUD library that Decal
// plug-ins draw with): it reads the calling plug-in's embedded view and builds its controls.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using VirindiViewService.Controls;

namespace VirindiViewService.XMLParsers
{
    public class Decal3XMLParser
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParseFromResource(string resourceName, out ViewProperties properties, out ControlGroup controls)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new FileNotFoundException("No embedded view " + resourceName);
                doc.Load(stream);
            }

            XmlElement view = doc.DocumentElement;
            properties = new ViewProperties
            {
                Title = view.GetAttribute("title"),
                Icon = Number(view, "icon"),
                Width = Number(view, "width"),
                Height = Number(view, "height")
            };
            controls = new ControlGroup();
            foreach (XmlElement child in view.SelectNodes("control"))
                Build(child, controls);
        }

        private static HudControl Build(XmlElement element, ControlGroup controls)
        {
            HudControl control;
            string progid = element.GetAttribute("progid");
            switch (progid)
            {
                case "DecalControls.FixedLayout":
                    HudFixedLayout layout = new HudFixedLayout();
                    foreach (XmlElement child in element.SelectNodes("control"))
                    {
                        HudControl c = Build(child, controls);
                        layout.SetControlRect(c, new Rectangle(Number(child, "left"), Number(child, "top"), Number(child, "width"), Number(child, "height")));
                    }
                    control = layout;
                    break;
                // Controls on the notebook's pages go into the group, but the tab view gets no
                // tabs; the Virindi view service's parser puts each page into a tab.
                case "DecalControls.Notebook":
                    foreach (XmlElement page in element.SelectNodes("page/control"))
                        Build(page, controls);
                    control = new HudTabView();
                    break;
                case "DecalControls.List":
                    HudList list = new HudList();
                    foreach (XmlElement column in element.SelectNodes("column"))
                    {
                        list.Columns.Add(column.GetAttribute("progid").Replace("DecalControls.", string.Empty));
                        list.ColumnWidths.Add(Number(column, "fixedwidth"));
                    }
                    control = list;
                    break;
                case "DecalControls.PushButton":
                    control = new HudButton { Text = element.GetAttribute("text") };
                    break;
                case "DecalControls.Checkbox":
                    control = new HudCheckBox { Text = element.GetAttribute("text") };
                    break;
                case "DecalControls.Edit":
                    control = new HudTextBox { Text = element.GetAttribute("text") };
                    break;
                case "DecalControls.Choice":
                    control = new HudCombo();
                    break;
                case "DecalControls.StaticText":
                    control = new HudStaticText { Text = element.GetAttribute("text") };
                    break;
                default:
                    throw new NotSupportedException("Unknown control " + progid);
            }
            control.Name = element.GetAttribute("name");
            controls.Add(control);
            return control;
        }

        private static int Number(XmlElement element, string attribute)
        {
            string value = element.GetAttribute(attribute);
            return value.Length == 0 ? 0 : Convert.ToInt32(value, value.StartsWith("0x") ? 16 : 10);
        }
    }
}
