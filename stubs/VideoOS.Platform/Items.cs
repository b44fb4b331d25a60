// Stand-in for the host SDK's item model (VideoOS.Platform), which no package registry serves:
// items, their FQIDs and the configuration tree of the stand-in video server's cameras.
using System;
using System.Collections.Generic;
using System.Xml;

namespace VideoOS.Platform
{
    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135BA21-F1DC-4321-806A-6CE2017343C0");
        public static readonly Guid Folder = new Guid("7D7D4A4E-0AF8-4E3A-9E5B-6E1C5C1B3D41");
    }

    public enum FolderType
    {
        No,
        SystemDefined,
        UserDefined
    }

    public enum HasChildren
    {
        No,
        Yes
    }

    public enum Mode
    {
        ClientLive,
        ClientPlayback,
        ClientSetup
    }

    /// <summary>
    /// What the host tells a view item about the window it sits in.
    /// </summary>
    public class WindowInformation
    {
        public Mode Mode { get; set; }
        /// <summary>
        /// Playback messages sent to this FQID are for this window's playback.
        /// </summary>
        public FQID PlaybackControllerFQID { get; set; }
    }

    public class CommunicationMIPException : Exception
    {
        public CommunicationMIPException(string message) : base(message)
        {
        }
    }

    public class FQID
    {
        public Guid ObjectId { get; set; }
        public Guid Kind { get; set; }
        public FolderType FolderType { get; set; }

        public FQID()
        {
        }

        public FQID(Guid objectId, Guid kind, FolderType folderType)
        {
            ObjectId = objectId;
            Kind = kind;
            FolderType = folderType;
        }

        /// <summary>
        /// Reads what ToXmlNode wrote.
        /// </summary>
        public FQID(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            ObjectId = new Guid(root["ObjectId"].InnerText);
            Kind = new Guid(root["Kind"].InnerText);
            FolderType = (FolderType)Enum.Parse(typeof(FolderType), root["FolderType"].InnerText);
        }

        public XmlNode ToXmlNode()
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("FQID");
            doc.AppendChild(root);
            foreach (var pair in new[] { ("ObjectId", ObjectId.ToString()), ("Kind", Kind.ToString()), ("FolderType", FolderType.ToString()) })
            {
                XmlElement element = doc.CreateElement(pair.Item1);
                element.InnerText = pair.Item2;
                root.AppendChild(element);
            }
            return root;
        }
    }

    public class Item
    {
        private readonly List<Item> _children = new List<Item>();

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        public string Name { get; set; }
        public FQID FQID { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public HasChildren HasChildren { get { return _children.Count > 0 ? HasChildren.Yes : HasChildren.No; } }

        public List<Item> GetChildren()
        {
            return new List<Item>(_children);
        }

        internal void AddChild(Item child)
        {
            _children.Add(child);
        }
    }

    /// <summary>
    /// The configuration the server hands out: one folder item holding its cameras.
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        public List<Item> GetItems()
        {
            var folder = new Item(new FQID(Guid.Empty, Kind.Camera, FolderType.SystemDefined), "All cameras");
            foreach (Camera camera in VideoServer.Cameras)
            {
                folder.AddChild(camera.Item);
            }
            return new List<Item> { folder };
        }

        /// <summary>
        /// The server's item with the FQID's ObjectId, or null.
        /// </summary>
        public Item GetItem(FQID fqid)
        {
            return VideoServer.Find(fqid.ObjectId)?.Item;
        }
    }

    public static class ClientControl
    {
        /// <summary>
        /// The view item property that names the camera whose timeline the host shows.
        /// </summary>
        public const string EmbeddedCameraFQIDProperty = "EmbeddedCameraFQID";
    }
}
