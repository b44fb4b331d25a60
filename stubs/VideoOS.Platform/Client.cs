// Stand-in for the host SDK's plug-in model (VideoOS.Platform and VideoOS.Platform.Client): the
// base classes a plug-in derives from, which the host program loads, shows and drives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoOS.Platform.Client;

namespace VideoOS.Platform
{
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual string Manufacturer { get { return ""; } }
        public virtual string VersionString { get { return ""; } }
        public virtual Image Icon { get { return null; } }
        public virtual Guid SharedNodeId { get { return Guid.Empty; } }
        public virtual bool IncludeInExport { get { return false; } }
        public virtual List<ViewItemPlugin> ViewItemPlugins { get { return new List<ViewItemPlugin>(); } }
        public virtual List<ViewItemToolbarPlugin> ViewItemToolbarPlugins { get { return new List<ViewItemToolbarPlugin>(); } }

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public virtual ExportManager GenerateExportManager(ExportParameters exportParameters)
        {
            return null;
        }
    }
}

namespace VideoOS.Platform.Client
{
    public abstract class ViewItemPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual Image Icon { get { return null; } }

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public abstract ViewItemManager GenerateViewItemManager();
    }

    /// <summary>
    /// A view item's string-keyed properties. SaveProperties hands them to the host to keep
    /// (PropertiesSaved); the host puts them back and then calls PropertiesLoaded.
    /// </summary>
    public abstract class ViewItemManager
    {
        protected ViewItemManager(string name)
        {
        }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public event EventHandler PropertiesSaved;

        public string GetProperty(string key)
        {
            return Properties.TryGetValue(key, out var value) ? value : null;
        }

        public void SetProperty(string key, string value)
        {
            Properties[key] = value;
        }

        public void SaveProperties()
        {
            PropertiesSaved?.Invoke(this, EventArgs.Empty);
        }

        public virtual void PropertiesLoaded()
        {
        }

        public abstract ViewItemUserControl GenerateViewItemUserControl();

        public virtual PropertiesUserControl GeneratePropertiesUserControl()
        {
            return null;
        }
    }

    public class ViewItemUserControl : UserControl
    {
        /// <summary>
        /// Set by the host before Init.
        /// </summary>
        public WindowInformation WindowInformation { get; set; } = new WindowInformation { Mode = Mode.ClientSetup };
        public bool Selected { get; set; }
        public virtual bool ShowToolbar { get { return true; } }
        public virtual bool Maximizable { get { return false; } }
        public virtual bool Selectable { get { return false; } }

        public event EventHandler ClickEvent;
        public event EventHandler DoubleClickEvent;

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public void FireClickEvent()
        {
            ClickEvent?.Invoke(this, EventArgs.Empty);
        }

        public void FireDoubleClickEvent()
        {
            DoubleClickEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class PropertiesUserControl : UserControl
    {
    }

    public enum ToolbarPluginOverflowMode
    {
        AsNeeded,
        Always,
        Never
    }

    public enum WorkSpaceState
    {
        Normal,
        Maximized
    }

    /// <summary>
    /// Where a toolbar plug-in's buttons appear: the view item types listed (empty: none).
    /// </summary>
    public class ViewItemToolbarPlaceDefinition
    {
        public List<Guid> ViewItemIds { get; set; } = new List<Guid>();
        public List<Guid> WorkSpaceIds { get; set; } = new List<Guid>();
        public List<WorkSpaceState> WorkSpaceStates { get; set; } = new List<WorkSpaceState>();
    }

    public abstract class ViewItemToolbarPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual ToolbarPluginOverflowMode ToolbarPluginOverflowMode { get { return ToolbarPluginOverflowMode.AsNeeded; } }
        public ViewItemToolbarPlaceDefinition ViewItemToolbarPlaceDefinition { get; } = new ViewItemToolbarPlaceDefinition();

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
        }

        public abstract ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance();
    }

    /// <summary>
    /// One toolbar button on one view item; the host shows Title, Tooltip and Icon and calls
    /// Activate on a click.
    /// </summary>
    public abstract class ViewItemToolbarPluginInstance
    {
        public string Title { get; set; }
        public string Tooltip { get; set; }
        public Image Icon { get; set; }

        /// <summary>
        /// viewItemInstance carries the view item's properties; window is the window it sits in.
        /// </summary>
        public abstract void Init(Item viewItemInstance, Item window);
        public abstract void Activate();
        public abstract void Close();
    }

    public class ExportParameters
    {
        /// <summary>
        /// The folder the export is written to.
        /// </summary>
        public string DestinationPath { get; set; }
    }

    /// <summary>
    /// A plug-in's part in an export. The host calls ExportStarting before it writes the export,
    /// then ExportComplete, or ExportCancelled when it stops short.
    /// </summary>
    public abstract class ExportManager
    {
        protected ExportManager(ExportParameters exportParameters)
        {
            ExportParameters = exportParameters;
        }

        public ExportParameters ExportParameters { get; }
        /// <summary>
        /// Percent done of the plug-in's own part.
        /// </summary>
        public int Progress { get; protected set; }

        public abstract void ExportStarting();
        public abstract void ExportComplete();
        public abstract void ExportCancelled();
    }
}
