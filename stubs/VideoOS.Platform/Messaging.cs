// Stand-in for the host SDK's messaging (VideoOS.Platform.Messaging): the message bus that joins
// the host, its plug-ins and the server. SendMessage runs the matching receivers at once;
// PostMessage runs them later on a pool thread.
using System;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        private readonly List<Receiver> _receivers = new List<Receiver>();

        private class Receiver
        {
            public MessageReceiver handler;
            public MessageFilter filter;
        }

        /// <summary>
        /// Returns the handle that UnRegisterReceiver takes.
        /// </summary>
        public object RegisterReceiver(MessageReceiver handler, MessageFilter filter)
        {
            var receiver = new Receiver { handler = handler, filter = filter };
            lock (_receivers)
            {
                _receivers.Add(receiver);
            }
            return receiver;
        }

        public bool UnRegisterReceiver(object handle)
        {
            lock (_receivers)
            {
                return _receivers.Remove(handle as Receiver);
            }
        }

        public List<object> SendMessage(Message message, FQID destination = null, FQID sender = null)
        {
            List<Receiver> matching;
            lock (_receivers)
            {
                matching = _receivers.FindAll(r => r.filter.Accepts(message, destination));
            }
            return matching.ConvertAll(r => r.handler(message, destination, sender));
        }

        public void PostMessage(Message message, FQID destination = null, FQID sender = null)
        {
            ThreadPool.QueueUserWorkItem(_ => SendMessage(message, destination, sender));
        }
    }
}

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class Message
    {
        public Message(string messageId, object data = null)
        {
            MessageId = messageId;
            Data = data;
        }

        public string MessageId { get; }
        public object Data { get; set; }
    }

    public static class MessageId
    {
        public static class System
        {
            /// <summary>
            /// The host's mode changed; Data is the new Mode.
            /// </summary>
            public const string ModeChangedIndication = "System.ModeChangedIndication";
        }

        public static class SmartClient
        {
            /// <summary>
            /// Data is the FQID of the camera now selected.
            /// </summary>
            public const string SelectedCameraChangedIndication = "SmartClient.SelectedCameraChangedIndication";
            public const string ThemeChangedIndication = "SmartClient.ThemeChangedIndication";
            /// <summary>
            /// Data is the host's playback time, a DateTime in UTC.
            /// </summary>
            public const string PlaybackCurrentTimeIndication = "SmartClient.PlaybackCurrentTimeIndication";
            /// <summary>
            /// A playback button was pressed; Data is a PlaybackCommandData.
            /// </summary>
            public const string PlaybackIndication = "SmartClient.PlaybackIndication";
            /// <summary>
            /// A command to the host's playback; Data is a PlaybackCommandData.
            /// </summary>
            public const string PlaybackCommand = "SmartClient.PlaybackCommand";
            /// <summary>
            /// Data is a SmartClientMessageData to show.
            /// </summary>
            public const string ShowSmartClientMessageCommand = "SmartClient.ShowSmartClientMessageCommand";
            /// <summary>
            /// Data is the Guid of a shown SmartClientMessageData.
            /// </summary>
            public const string RemoveSmartClientMessageCommand = "SmartClient.RemoveSmartClientMessageCommand";
        }

        public static class Control
        {
            /// <summary>
            /// Sent to a camera; Data is the TimeSpan to record for.
            /// </summary>
            public const string StartRecordingCommand = "Control.StartRecordingCommand";
        }
    }

    public abstract class MessageFilter
    {
        public abstract bool Accepts(Message message, FQID destination);
    }

    public class MessageIdFilter : MessageFilter
    {
        private readonly string _messageId;

        public MessageIdFilter(string messageId)
        {
            _messageId = messageId;
        }

        public override bool Accepts(Message message, FQID destination)
        {
            return message.MessageId == _messageId;
        }
    }

    /// <summary>
    /// Passes the messages with the id that are for the window's playback: those sent to its
    /// playback controller, or to no one in particular.
    /// </summary>
    public class PlaybackControllerFilter : MessageIdFilter
    {
        private readonly WindowInformation _window;

        public PlaybackControllerFilter(string messageId, WindowInformation window) : base(messageId)
        {
            _window = window;
        }

        public override bool Accepts(Message message, FQID destination)
        {
            return base.Accepts(message, destination)
                && (destination == null || destination.ObjectId == _window?.PlaybackControllerFQID?.ObjectId);
        }
    }

    public class PlaybackCommandData
    {
        /// <summary>
        /// Begin, End, Previous, Next, PreviousSequence, NextSequence, PlayForward, PlayReverse,
        /// PlayStop, or Goto with DateTime.
        /// </summary>
        public string Command { get; set; }
        public DateTime DateTime { get; set; }
    }

    public enum SmartClientMessageDataPriority
    {
        Low,
        Medium,
        High
    }

    public enum SmartClientMessageDataType
    {
        Information,
        Warning,
        Error
    }

    public class SmartClientMessageData
    {
        public Guid MessageId { get; set; }
        public string Message { get; set; }
        public SmartClientMessageDataPriority Priority { get; set; }
        public SmartClientMessageDataType Type { get; set; }
    }
}
