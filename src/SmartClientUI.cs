using System;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace SelsaLin
{
    /// <summary>
    /// Messages that the host shows to the user, through the host's message commands.
    /// </summary>
    public static class SmartClientUI
    {
        /// <summary>
        /// Has the host show the text; returns the id that WipeUserMessage takes.
        /// </summary>
        public static Guid ShowUserMessage(string text, SmartClientMessageDataPriority priority, SmartClientMessageDataType type)
        {
            var data = new SmartClientMessageData { MessageId = Guid.NewGuid(), Message = text, Priority = priority, Type = type };
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.ShowSmartClientMessageCommand, data));
            return data.MessageId;
        }

        public static void WipeUserMessage(Guid id)
        {
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.RemoveSmartClientMessageCommand, id));
        }
    }
}
