// Stand-in for the hub's plugin SDK types, which no package registry serves: only what the plugin
// overrides and sets.
using System;

namespace Intel.CFC.Plugin
{
    public abstract class CFCPlugin
    {
        public abstract string GetHubText();
        public abstract PluginInfo GetPluginInfo();
        public abstract PluginUI GetUI(UserEventArgs e);
        public abstract void Load();
        public abstract void UIElementEvent(UIEventArgs e);
        public abstract void UnLoad();
        public abstract void UserConnected(UserEventArgs e);
        public abstract void UserDisconnected(UserEventArgs e);
        public abstract void UserPresentationEnd(UserEventArgs e);
        public abstract void UserPresentationStart(UserEventArgs e);
    }

    public class PluginInfo
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public string Description { get; set; }
        public string Copyright { get; set; }
        public string Company { get; set; }
    }

    public class PluginUI { }
    public class UserEventArgs : EventArgs { }
    public class UIEventArgs : EventArgs { }
}
