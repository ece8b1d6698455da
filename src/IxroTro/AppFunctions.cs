/*
 * Static helpers that read the plugin assembly's name, version and embedded icon, and write
 * prefixed lines to the chat window through Decal's CoreManager. Each helper catches its own
 * exceptions and records them through a new XMLRepository. On failure the name comes back empty
 * and the icon null.
 */
using IxroTro.Data;
using Decal.Adapter;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using VirindiViewService;

namespace IxroTro
{
    public static class AppFunctions
    {
        public static string GetPluginName()
        {
            string name = string.Empty;

            try
            {
                Assembly assem = typeof(AppFunctions).Assembly;
                AssemblyName assemName = assem.GetName();
                name = string.Format("{0} v{1}.{2}", assemName.Name, assemName.Version.Major, assemName.Version.Minor);
            }
            catch (Exception ex)
            {
                new XMLRepository().RecordException(ex);
            }

            return name;
        }

        public static ACImage GetIcon()
        {
            ACImage icon = null;

            try
            {
                Assembly assembly = typeof(AppFunctions).Assembly;

                // The stream is null when no embedded resource has this exact name, which leaves
                // icon null without throwing.
                using (Stream stream = assembly.GetManifestResourceStream("IxroTro.Images.icon.png"))
                {
                    if (stream != null)
                    {
                        using (Bitmap image = new Bitmap(stream))
                            icon = new ACImage(image);
                    }
                }
            }
            catch (Exception ex)
            {
                new XMLRepository().RecordException(ex);
            }

            return icon;
        }

        public static void AddChatText(string Message)
        {
            try
            {
                CoreManager.Current.Actions.AddChatText(string.Format("[Radar] {0}", Message), 5);
            }
            catch (Exception ex)
            {
                new XMLRepository().RecordException(ex);
            }
        }
    }
}
