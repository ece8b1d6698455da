// Stand-in for Decal's adapter (the host program inside the game client), which no registry
// serves. It holds only what the plug-ins call: the plug-in base class, the core with its events,
// and the public Load/InitComplete/Say/... methods through which the host example (stubs/Host)
// plays Decal's part. Nothing is rendered and no game runs; state is held and events are raised.
using System;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class PluginBase
    {
        protected PluginHost Host { get; private set; }
        protected CoreManager Core { get; private set; }

        protected abstract void Startup();
        protected abstract void Shutdown();

        internal void Start(CoreManager core)
        {
            Core = core;
            Host = core.Host;
            Startup();
        }

        internal void Stop()
        {
            Shutdown();
        }
    }

    public class CoreManager
    {
        public static CoreManager Current { get; private set; }

        private PluginBase Plugin;

        internal PluginHost Host { get; private set; }
        public HooksWrapper Actions { get; private set; }
        public CharacterFilter CharacterFilter { get; private set; }
        public WorldFilter WorldFilter { get; private set; }
        public D3DService D3DService { get; private set; }

        public event EventHandler<EventArgs> PluginInitComplete;
        public event EventHandler<ItemDestroyedEventArgs> ItemDestroyed;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;
        public event EventHandler<ContainerOpenedEventArgs> ContainerOpened;

        private CoreManager()
        {
            WorldFilter = new WorldFilter();
            CharacterFilter = new CharacterFilter();
            Actions = new HooksWrapper(this);
            Host = new PluginHost(Actions);
            D3DService = new D3DService();
        }

        /// <summary>
        /// Starts a new game session with an empty world and calls the plug-in's Startup.
        /// </summary>
        public static CoreManager Load(PluginBase plugin)
        {
            Current = new CoreManager();
            Current.Plugin = plugin;
            plugin.Start(Current);
            return Current;
        }

        public void InitComplete()
        {
            if (PluginInitComplete != null) PluginInitComplete(this, EventArgs.Empty);
        }

        public void Unload()
        {
            Plugin.Stop();
        }

        /// <summary>
        /// Types a chat line. A line that no handler eats goes on to the game and is shown.
        /// </summary>
        public bool Say(string text)
        {
            ChatParserInterceptEventArgs e = new ChatParserInterceptEventArgs(text);
            if (CommandLineText != null) CommandLineText(this, e);
            if (!e.Eat) Console.WriteLine(text);
            return e.Eat;
        }

        public void Destroy(int id)
        {
            WorldFilter.Remove(id);
            if (ItemDestroyed != null) ItemDestroyed(this, new ItemDestroyedEventArgs(id));
        }

        public void OpenContainer(int id)
        {
            if (ContainerOpened != null) ContainerOpened(this, new ContainerOpenedEventArgs(id));
        }

        internal void RaiseItemSelected(int id)
        {
            if (ItemSelected != null) ItemSelected(this, new ItemSelectedEventArgs(id));
        }
    }

    public class ItemDestroyedEventArgs : EventArgs
    {
        public ItemDestroyedEventArgs(int id) { ItemGuid = id; }
        public int ItemGuid { get; private set; }
    }

    public class ItemSelectedEventArgs : EventArgs
    {
        public ItemSelectedEventArgs(int id) { ItemGuid = id; }
        public int ItemGuid { get; private set; }
    }

    public class ContainerOpenedEventArgs : EventArgs
    {
        public ContainerOpenedEventArgs(int id) { ItemGuid = id; }
        public int ItemGuid { get; private set; }
    }

    public class ChatParserInterceptEventArgs : EventArgs
    {
        public ChatParserInterceptEventArgs(string text) { Text = text; }
        public string Text { get; private set; }
        public bool Eat { get; set; }
    }
}
