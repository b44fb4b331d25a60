/*
 * Declares a view item toolbar button with a fixed Guid. Init attaches it only to the six camera
 * view item types listed there, and each toolbar placement gets a fresh RecordPluginInstance that
 * shares the same PluginDef.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace SelsaLin
{
    /// <summary>
    /// XProtect Smart Client view item toolbar plugin for on-demand recording of the cameras in a view
    /// </summary>
    public class RecordToolbarPlugin : VideoOS.Platform.Client.ViewItemToolbarPlugin
    {
        /// <summary>
        /// Id returns this unchanged, so the plugin reports the same identity on every read.
        /// </summary>
        private static readonly System.Guid s_pluginId = new System.Guid("D8E5A32B-15F5-4ED8-B4EE-A9B979AB3F3F");

        private readonly PluginDef _pluginDef;

        public RecordToolbarPlugin(PluginDef pluginDef)
        {
            _pluginDef = pluginDef;
        }

        public override System.Guid Id
        {
            get
            {
                return s_pluginId;
            }
        }

        public override string  Name
        {
            get
            {
                return "On-demand record plugin";
            }
        }

        public override ToolbarPluginOverflowMode ToolbarPluginOverflowMode
        {
            get
            {
                return ToolbarPluginOverflowMode.AsNeeded;
            }
        }

        public override void Init()
        {
            // Restricting ViewItemIds to these six Guids keeps the button off unrelated view
            // items. RecordPluginInstance then searches the same plugin definition's view items
            // for the matching tile.
            ViewItemToolbarPlaceDefinition.ViewItemIds =
        new List<Guid>
        {
            ViewItemPlugin180.VimGuid,
            ViewItemPlugin270.VimGuid,
            ViewItemPlugin360.VimGuid,
            ViewItemPlugin180LowRes.VimGuid,
            ViewItemPlugin270LowRes.VimGuid,
            ViewItemPlugin360LowRes.VimGuid
        };

            ViewItemToolbarPlaceDefinition.WorkSpaceIds = new System.Collections.Generic.List<System.Guid>{};
            ViewItemToolbarPlaceDefinition.WorkSpaceStates = new System.Collections.Generic.List<WorkSpaceState>{};
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Return a new instance object that implements VideoOS.Platform.Client.ViewItemToolbarPluginInstance
        /// </summary>
        /// <returns>New instance</returns>
        public override VideoOS.Platform.Client.ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            // Each instance gets its own timer and pending-request count, so clicks in one place
            // do not queue recordings in another.
            return new RecordPluginInstance(_pluginDef);
        }
    }
}
