using System;
using System.Drawing;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using System.Reflection;
using System.Resources;
using SelsaLin.util;
using SelsaLin.Properties;

namespace SelsaLin
{
    /// <summary>
    /// Plugin entry point. Every view item, toolbar item and export manager it offers depends on
    /// the one OpenGL probe result, so without support the plugin exposes nothing.
    /// </summary>
    public class PluginDef : PluginDefinition
    {
        private readonly List<VideoOS.Platform.Client.ViewItemPlugin> _vip = new List<VideoOS.Platform.Client.ViewItemPlugin>();
        private readonly List<ViewItemToolbarPlugin> _vitbp = new List<ViewItemToolbarPlugin>();
        private static readonly bool s_openGlSupport;       // was any OpenGL support detected by the static initialiser? Set by a one-shot capability test run during the static initialization.

        //NOTE VERY IMPORTANT: the GUID here must always be the same. So we hard-code in addition to the static id assignment
        internal static readonly Guid s_selsaLinPluginId = new Guid("08725128-36ff-43c2-9c0f-b2496b029be1");

        static PluginDef()
        {
            // Runs once per process, before the type is first used. The result is fixed until
            // restart, so a failed probe hides the plugin for the whole session.
            s_openGlSupport = OpenGlProbe.Probe();
        }

        /// <summary>
        /// Exposes to Management Client (via Configuration API) if the full SelsaLin plugin functionality is available.
        /// </summary>
        public override bool IncludeInExport
        {
            get { return s_openGlSupport; }
        }

        /// <summary>
        /// Each plugin definition can install an export manager, which is used to export video with embedded interactive viewers.
        /// </summary>
        public override VideoOS.Platform.Client.ExportManager GenerateExportManager(ExportParameters exportParameters)
        {
            // If there is no OpenGL support we should return null here to prevent exporting MIP Plugin elements.
            if (!s_openGlSupport)
            {
                // Returning null installs no export manager for this plugin.
                return null;
            }
            return new ExportManager(exportParameters, this);
        }

        /// <summary>
        /// Plugin GUID, hard-coded so that it stays the same between versions.
        /// </summary>
        public override Guid Id
        {
            get { return s_selsaLinPluginId; }
        }

        /// <summary>
        /// Shared Node GUID, hard-coded:
        ///     (C#)    d2db5ee7-75b9-4cf1-9df0-b1176434e632
        /// </summary>
        public override Guid SharedNodeId
        {
            // Each get builds a new Guid object, but the value never changes. Keep it constant,
            // like the plugin Id.
            get { return new Guid("d2db5ee7-75b9-4cf1-9df0-b1176434e632"); }
        }

        /// <summary>
        /// Plugin name, displayed in .NET Remoting error messages
        /// </summary>
        public override string Name
        {
            get { return "SelsaLin Immersive Experience"; }
        }

        /// <summary>
        /// Manufacturer name, displayed in .NET Remoting error messages
        /// </summary>
        public override string Manufacturer
        {
            get { return "Dranetia"; }
        }

        /// <summary>
        /// Version string, displayed in .NET Remoting error messages
        /// </summary>
        public override string VersionString
        {
            // Each get reads the assembly name from the file at Location, not from a stored
            // string.
            get { return AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).Version.ToString(); }
        }

        /// <summary>
        /// Icon, displayed in .NET Remoting error messages
        /// </summary>
        public override Image Icon
        {
            get
            {
                return Resources.plugin;
            }
        }

        /// <summary>
        /// Each plugin can have multiple ViewItem plugins.
        /// </summary>
        public override List<VideoOS.Platform.Client.ViewItemPlugin> ViewItemPlugins
        {
            get
            {
                //NOTE: If the OpenGL requirement is not fulfilled we want to fail gracefully and not
                //show any functionality to the user.
                if (s_openGlSupport && _vip.Count == 0)
                {
                    _vip.Add(new ViewItemPlugin180(this));
                    _vip.Add(new ViewItemPlugin270(this));
                    _vip.Add(new ViewItemPlugin360(this));
                    _vip.Add(new ViewItemPlugin180LowRes(this));
                    _vip.Add(new ViewItemPlugin270LowRes(this));
                    _vip.Add(new ViewItemPlugin360LowRes(this));
                }
                return _vip;
            }
        }

        /// <summary>
        /// Each plugin can have multiple ViewItemToolbar plugins
        /// </summary>
        public override List<ViewItemToolbarPlugin> ViewItemToolbarPlugins
        {
            get
            {
                //NOTE: If the OpenGL requirement is not fulfilled we want to fail gracefully and not
                //show any functionality to the user.
                if (s_openGlSupport && _vitbp.Count == 0)
                {
                    // This uses the same one-time fill as ViewItemPlugins. Without OpenGL support
                    // the list stays empty.
                    _vitbp.Add(new RecordToolbarPlugin(this));
                }
                return _vitbp;
            }
        }

    }
}
