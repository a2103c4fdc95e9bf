// Stand-in for the SilverlightGadgetUtilities library, which no registry serves: a small bridge
// from the Silverlight parts to the Sidebar host's script object System.Gadget, written from
// what WordPressStatsDocked and WordPressStatsSettings call.
using System;
using System.Globalization;
using System.Windows.Browser;

namespace SilverlightGadgetUtilities
{
    public static class SilverlightGadget
    {
        public static readonly GadgetSettings Settings = new GadgetSettings();

        internal static ScriptObject Gadget
        {
            get { return (ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("System")).GetProperty("Gadget"); }
        }

        public static bool Docked
        {
            get { return Convert.ToBoolean(Gadget.GetProperty("docked")); }
        }

        public static void SetGadgetSize(double width, double height)
        {
            SetPageSize(width, height);
        }

        // The host sizes a gadget's window, docked page or settings page alike, to its body.
        public static void SetPageSize(double width, double height)
        {
            HtmlPage.Document.Body.SetStyleAttribute("width", string.Format(CultureInfo.InvariantCulture, "{0}px", width));
            HtmlPage.Document.Body.SetStyleAttribute("height", string.Format(CultureInfo.InvariantCulture, "{0}px", height));
        }
    }

    public class GadgetSettings
    {
        // A key never written reads as string.Empty.
        public string this[string key]
        {
            get { return (HostSettings.Invoke("readString", key) as string) ?? string.Empty; }
            set { HostSettings.Invoke("writeString", key, value); }
        }

        // The stats request can't be made without the blog's uri and its API key.
        public bool AreValid()
        {
            return this["BlogUri"].Length > 0 && this["BlogAPIKey"].Length > 0;
        }

        static ScriptObject HostSettings
        {
            get { return (ScriptObject)SilverlightGadget.Gadget.GetProperty("Settings"); }
        }
    }

    // Commit is read as Ok by the settings page while it closes and as Saved by the docked page
    // once it has closed; both stand for the same value.
    public enum CloseAction
    {
        Ok,
        Saved = Ok,
        Cancel
    }

    public class SettingsClosingEventArgs : EventArgs
    {
        public SettingsClosingEventArgs(CloseAction action)
        {
            Action = action;
        }

        public CloseAction Action { get; private set; }
    }

    /// <summary>
    /// Registers itself for page script under the given name; the gadget's script calls one of
    /// its scriptable members for each host event, and that raises the matching event here.
    /// </summary>
    public class SilverlightGadgetEvents
    {
        public event EventHandler VisibilityChanged;
        public event EventHandler ShowSettings;
        public event EventHandler Dock;
        public event EventHandler<SettingsClosingEventArgs> SettingsClosing;
        public event EventHandler<SettingsClosingEventArgs> SettingsClosed;

        public SilverlightGadgetEvents(string name)
        {
            HtmlPage.RegisterScriptableObject(name, this);
        }

        [ScriptableMember]
        public void OnVisibilityChanged()
        {
            Raise(VisibilityChanged);
        }

        [ScriptableMember]
        public void OnShowSettings()
        {
            Raise(ShowSettings);
        }

        [ScriptableMember]
        public void OnDock()
        {
            Raise(Dock);
        }

        // hostEvent is the event that System.Gadget hands its settings closing and closed
        // handlers: its closeAction is one of hostEvent.Action.commit or .cancel.
        [ScriptableMember]
        public void OnSettingsClosing(ScriptObject hostEvent)
        {
            Raise(SettingsClosing, hostEvent);
        }

        [ScriptableMember]
        public void OnSettingsClosed(ScriptObject hostEvent)
        {
            Raise(SettingsClosed, hostEvent);
        }

        void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        void Raise(EventHandler<SettingsClosingEventArgs> handler, ScriptObject hostEvent)
        {
            object commit = ((ScriptObject)hostEvent.GetProperty("Action")).GetProperty("commit");
            CloseAction action = Equals(hostEvent.GetProperty("closeAction"), commit) ? CloseAction.Ok : CloseAction.Cancel;

            if (handler != null)
                handler(this, new SettingsClosingEventArgs(action));
        }
    }
}
