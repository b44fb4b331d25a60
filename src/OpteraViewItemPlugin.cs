/*
 * Registers view item plugins with the VideoOS client: a base plugin and six subclasses, each with
 * its own fixed Id, display name and camera type. Each one builds its own view item manager type
 * whenever the client calls GenerateViewItemManager. Every manager it builds is appended to the
 * plugin's _vims list, which GetVims returns in creation order. Each plugin keeps the PluginDef it
 * was built with. The subclasses differ only in these constants and the manager class, so adding a
 * variant means adding a GUID, a name, a camType value and a matching manager class together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Live;
using SelsaLin.Properties;

namespace SelsaLin
{
    /// <summary>
    /// Base plugin: it builds generic ViewItemMgr instances and keeps CAMTYPE__NONE__ unless a
    /// subclass sets _camType.
    /// </summary>
    public class ViewItemPlugin : VideoOS.Platform.Client.ViewItemPlugin
    {
        private readonly PluginDef _pluginDef;
        /// <summary>
        /// Holds every manager returned by GenerateViewItemManager; entries leave it only through
        /// GetVims, and only when they are null.
        /// </summary>
        protected List<ViewItemMgr> _vims = new List<ViewItemMgr>();
        /// <summary>
        /// The initializer runs before each subclass constructor body, which then overwrites the
        /// value.
        /// </summary>
        protected CameraType _camType = CameraType.CAMTYPE__NONE__; // in case some consumer of this base class doesn't change it

        public ViewItemPlugin(PluginDef pluginDef)
        {
            _pluginDef = pluginDef;
        }

        public PluginDef GetPluginDef()
        {
            return _pluginDef;
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)    f8f50b50-976d-43d0-ad00-eca2664bf1fa
        /// </summary>
        public override Guid Id
        {
            // A new Guid is built on each read, but from the same string, so Id compares equal
            // across calls and instances.
            get { return new Guid("f8f50b50-976d-43d0-ad00-eca2664bf1fa"); }
        }

        /// <summary>
        /// Icon, displayed in .NET Remoting error messages
        /// </summary>
        public override Image Icon
        {
            get
            {
                return Resources.vim64b;
            }
        }

        public override string Name
        {
            get { return "SelsaLin"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // Last() returns the manager just added, and the list keeps it so GetVims can hand it
            // out later.
            _vims.Add(new ViewItemMgr(this));
            return _vims.Last();
        }

        /// <summary>
        /// Return list of view item managers maintained by this plugin, in the order they were created.
        /// </summary>
        /// <returns></returns>
        public List<ViewItemMgr> GetVims()
        {
            // Clear out any managers that were released
            _vims.RemoveAll(x => x == null);
            // Returns the plugin's own list rather than a copy, so a caller's changes to it also
            // change _vims.
            return _vims;
        }
    }

    public class ViewItemPlugin180 : ViewItemPlugin
    {
        public ViewItemPlugin180(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Overwrites the base default set by the field initializer.
            _camType = CameraType.CAMTYPE180;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)    41FF85F2-45E9-4AEC-B2F1-07528FF99D81
        /// </summary>
        public static Guid VimGuid = new Guid("41FF85F2-45E9-4AEC-B2F1-07528FF99D81");

        /// <summary>
        /// Returns the static VimGuid, so every instance of this plugin reports the same Id.
        /// </summary>
        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "180"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr180 gives the manager a camera of type CAMTYPE180 when it is constructed.
            _vims.Add(new ViewItemMgr180(this));
            return _vims.Last();
        }
    }

    public class ViewItemPlugin180LowRes : ViewItemPlugin
    {
        public ViewItemPlugin180LowRes(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Same pattern as the 180 plugin, with the low resolution 180 camera type.
            _camType = CameraType.CAMTYPE180LOWRES;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)    015D238E-A35E-4BB8-ACCF-E5903D32C9A6
        /// </summary>
        public static Guid VimGuid = new Guid("015D238E-A35E-4BB8-ACCF-E5903D32C9A6");

        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "180 Low Res"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr180LowRes gives the manager a CAMTYPE180LOWRES camera.
            _vims.Add(new ViewItemMgr180LowRes(this));
            return _vims.Last();
        }
    }


    public class ViewItemPlugin270 : ViewItemPlugin
    {
        public ViewItemPlugin270(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Selects the 270 camera type for this plugin.
            _camType = CameraType.CAMTYPE270;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)    0C0DBC9F-C47B-400A-8A20-1A8CF18A532E
        /// </summary>
        public static Guid VimGuid = new Guid("0C0DBC9F-C47B-400A-8A20-1A8CF18A532E");

        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "270"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr270 gives the manager a CAMTYPE270 camera.
            _vims.Add(new ViewItemMgr270(this));
            return _vims.Last();
        }
    }

    public class ViewItemPlugin270LowRes : ViewItemPlugin
    {
        public ViewItemPlugin270LowRes(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Selects the low resolution 270 camera type.
            _camType = CameraType.CAMTYPE270LOWRES;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)    4B014B80-12B6-4BB5-8553-BA3B4AEE7593
        /// </summary>
        public static Guid VimGuid = new Guid("4B014B80-12B6-4BB5-8553-BA3B4AEE7593");

        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "270LowRes"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr270LowRes gives the manager a CAMTYPE270LOWRES camera.
            _vims.Add(new ViewItemMgr270LowRes(this));
            return _vims.Last();
        }
    }

    public class ViewItemPlugin360 : ViewItemPlugin
    {
        public ViewItemPlugin360(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Selects the 360 camera type.
            _camType = CameraType.CAMTYPE360;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)     FB4D0DAF-5B60-480F-9F5A-0E884B203481
        /// </summary>
        public static Guid VimGuid = new Guid("FB4D0DAF-5B60-480F-9F5A-0E884B203481");

        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "360"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr360 gives the manager a CAMTYPE360 camera.
            _vims.Add(new ViewItemMgr360(this));
            return _vims.Last();
        }
    }

    public class ViewItemPlugin360LowRes : ViewItemPlugin
    {
        public ViewItemPlugin360LowRes(PluginDef pluginDef)
            : base(pluginDef)
        {
            // Selects the low resolution 360 camera type.
            _camType = CameraType.CAMTYPE360LOWRES;
        }

        /// <summary>
        /// GUID that identifies the plugin UI, hard-coded:
        ///     (C#)     50A3E608-C505-4729-A9E6-BA783D40923A
        /// </summary>
        public static Guid VimGuid = new Guid("50A3E608-C505-4729-A9E6-BA783D40923A");

        public override Guid Id
        {
            get { return VimGuid; }
        }

        public override string Name
        {
            get { return "360LowRes"; }
        }

        public override ViewItemManager GenerateViewItemManager()
        {
            // ViewItemMgr360LowRes gives the manager a CAMTYPE360LOWRES camera; like the other
            // plugins, it also records the manager in _vims.
            _vims.Add(new ViewItemMgr360LowRes(this));
            return _vims.Last();
        }
    }
}
