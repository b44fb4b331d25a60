// Stand-in for the video management server and its cameras, which the host SDK reaches over the
// network. The cameras come from cameras.txt beside this assembly: one camera a line, its name, then
// optionally ';' and the names of StatusFlags its live feed reports. Each camera's recordings follow
// a plan computed from its id; it records on command for the span that the command carries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    internal class Camera
    {
        public static readonly TimeSpan FrameStep = TimeSpan.FromSeconds(1);
        private static readonly DateTime s_epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly StatusFlags _flags;
        private DateTime _recordUntil = DateTime.MinValue;

        public Camera(string name, StatusFlags flags, DateTime serverStart)
        {
            _flags = flags;
            // The id is derived from the name, so a stored FQID resolves again after a restart.
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
            Item = new Item(new FQID(new Guid(hash), Kind.Camera, FolderType.No), name);
            Seed = (byte)(16 + hash[0] % 200);

            // Sequences of whole frames a second apart, separated by gaps, the last ending shortly
            // before the server started; the phase sets the frames off the whole second.
            int count = 3 + hash[2] % 3;
            DateTime end = serverStart.AddSeconds(-1 - hash[3] % 5).AddMilliseconds(hash[1] % 10 * 100);
            for (int i = 0; i < count; i++)
            {
                int frames = 20 + hash[4 + i] % 41;
                DateTime start = end - TimeSpan.FromTicks(FrameStep.Ticks * (frames - 1));
                Sequences.Insert(0, (start, frames));
                end = start.AddSeconds(-10 - hash[9 + i] % 31);
            }
        }

        public Item Item { get; }
        public byte Seed { get; }
        /// <summary>
        /// Each recorded sequence's first frame time and frame count, oldest first.
        /// </summary>
        public List<(DateTime start, int frames)> Sequences { get; } = new List<(DateTime, int)>();

        public StatusFlags Status
        {
            get
            {
                StatusFlags status = StatusFlags.LiveFeed | _flags;
                lock (this)
                {
                    if (DateTime.UtcNow < _recordUntil) status |= StatusFlags.Recording;
                }
                return status;
            }
        }

        public void RecordFor(TimeSpan span)
        {
            lock (this)
            {
                _recordUntil = DateTime.UtcNow + span;
            }
        }

        /// <summary>
        /// A recorded frame's luma tells its time: 16 plus its frame number since 2000, modulo 200.
        /// </summary>
        public static byte RecordedLuma(DateTime time)
        {
            return (byte)(16 + (time - s_epoch).Ticks / FrameStep.Ticks % 200);
        }
    }

    internal static class VideoServer
    {
        public static readonly DateTime Started;
        public static readonly List<Camera> Cameras = new List<Camera>();

        static VideoServer()
        {
            DateTime now = DateTime.UtcNow;
            Started = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            string file = Path.Combine(Path.GetDirectoryName(typeof(VideoServer).Assembly.Location), "cameras.txt");
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(';');
                if (parts[0].Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                StatusFlags flags = 0;
                if (parts.Length > 1)
                {
                    foreach (string flag in parts[1].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        flags |= (StatusFlags)Enum.Parse(typeof(StatusFlags), flag);
                    }
                }
                Cameras.Add(new Camera(parts[0].Trim(), flags, Started));
            }
            EnvironmentManager.Instance.RegisterReceiver(OnStartRecording, new MessageIdFilter(MessageId.Control.StartRecordingCommand));
        }

        public static Camera Find(Guid id)
        {
            return Cameras.FirstOrDefault(c => c.Item.FQID.ObjectId == id);
        }

        /// <summary>
        /// The item's camera, for a source to read; the server refuses an item it does not hold.
        /// </summary>
        public static Camera Open(Item item)
        {
            return Find(item.FQID.ObjectId) ?? throw new CommunicationMIPException("No camera " + item.Name + " on the server");
        }

        /// <summary>
        /// The start-recording command: its destination is the camera, its data the span.
        /// </summary>
        private static object OnStartRecording(Message message, FQID destination, FQID sender)
        {
            Camera camera = destination == null ? null : Find(destination.ObjectId);
            if (camera != null && message.Data is TimeSpan span)
            {
                camera.RecordFor(span);
            }
            return null;
        }
    }
}
