using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using VideoOS.Platform;
using SelsaLin.util;

namespace SelsaLin
{
    /// <summary>
    /// Depth-first searches over the MIP Item tree. The first match in list order wins, and null
    /// means not found.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Given a MIP SDK class Item, descend the Item hierarchy looking for an Item with the specified name.
        /// If no items in amongItems has children with the specified name, each such child is recursively
        /// analysed in the same manner.
        /// </summary>
        /// <param name="findName">Item name to search for.</param>
        /// <param name="amongItems">List of Items to search among. If null, all Items in the XProtect server are used.</param>
        /// <returns>First matching Item or null</returns>
        public static Item FindNamedItem(string findName, Guid kind, List<Item> amongItems = null)
        {
            // If List not specified, get the complete hierarchy
            if (null == amongItems)
            {
                // The whole configuration tree is fetched only on the top-level call; recursive
                // calls pass a child list instead.
                amongItems = VideoOS.Platform.Configuration.Instance.GetItems();
            }

            // Foreach Item in the List (might be null, might be zero)
            foreach (Item item in amongItems)
            {
                // Does the Item name match the name (case-sensitive)?
                if (item.FQID.Kind == kind && item.FQID.FolderType == FolderType.No)
                {
                    // Exact, case-sensitive comparison.
                    if (item.Name == findName)
                    {
                        return item;
                    }
                }
                // No match - move down one level to search immediate children
                else if (item.HasChildren != HasChildren.No)
                {
                    // Only items that are not a non-folder of the sought kind are descended into.
                    // Children of a same-kind item whose name differs are never searched.
                    List<Item> itemChildrenList = item.GetChildren();
                    if (null != itemChildrenList)
                    {
                        Item foundItem = FindNamedItem(findName, kind, itemChildrenList);
                        if (null != foundItem)
                        {
                            return foundItem;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same traversal as FindNamedItem but matches FQID.ObjectId instead of Name, with
        /// the same rule on which items are descended into.
        /// </summary>
        public static Item FindItemByGuid(Guid findGuid, Guid kind, List<Item> amongItems = null)
        {
            if (amongItems == null)
            {
                amongItems = VideoOS.Platform.Configuration.Instance.GetItems();
            }

            foreach (Item item in amongItems)
            {
                if (item.FQID.Kind == kind && item.FQID.FolderType == FolderType.No)
                {
                    if (item.FQID.ObjectId == findGuid)
                    {
                        return item;
                    }
                }
                else if (item.HasChildren != HasChildren.No)
                {
                    List<Item> itemChildrenList = item.GetChildren();
                    if (null != itemChildrenList)
                    {
                        Item foundItem = FindItemByGuid(findGuid, kind, itemChildrenList);
                        if (null != foundItem)
                        {
                            return foundItem;
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Each variant fixes its camera type in its constructor. The type must match the plugin that
    /// creates it: ViewItemPlugin180 builds ViewItemMgr180 with CAMTYPE180.
    /// </summary>
    public class ViewItemMgr180 : ViewItemMgr
    {
        public ViewItemMgr180(ViewItemPlugin180 viewItemPlugin) : base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE180));
        }
    }

    public class ViewItemMgr180LowRes : ViewItemMgr
    {
        public ViewItemMgr180LowRes(ViewItemPlugin180LowRes viewItemPlugin) : base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE180LOWRES));
        }
    }

    public class ViewItemMgr270 : ViewItemMgr
    {
        public ViewItemMgr270(ViewItemPlugin270 viewItemPlugin)
            : base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE270));
        }
    }

    public class ViewItemMgr270LowRes : ViewItemMgr
    {
        public ViewItemMgr270LowRes(ViewItemPlugin270LowRes viewItemPlugin) : base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE270LOWRES));
        }
    }

    public class ViewItemMgr360 : ViewItemMgr
    {
        public ViewItemMgr360(ViewItemPlugin360 viewItemPlugin)
            :base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE360));
        }
    }

    public class ViewItemMgr360LowRes : ViewItemMgr
    {
        public ViewItemMgr360LowRes(ViewItemPlugin360LowRes viewItemPlugin)
            : base(viewItemPlugin)
        {
            SetCamera(new OpteraCamera(CameraType.CAMTYPE360LOWRES));
        }
    }
}
