/*
 * Serializable shapes for the chat exchange: a send request carries a room code, message text and
 * channel, and the reply envelope's data holds the message list, each entry with an id.
 */
using System;

namespace Showdown31
{
    [Serializable]
    public sealed class OnlineChatSendRequest
    {
        public string code;
        public string message;
        public string channel;
    }

    [Serializable]
    public sealed class OnlineChatEnvelope
    {
        public OnlineChatData data;
    }

    [Serializable]
    public sealed class OnlineChatData
    {
        public OnlineChatMessage[] messages;
    }

    [Serializable]
    public sealed class OnlineChatMessage
    {
        public long id;
        public string sender;
        public string channel;
        public string message;
    }
}
