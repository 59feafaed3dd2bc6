// Stand-in for the video management server's SDK (VideoOS.Platform.Messaging): the in-process
// message channel between the server's plug-ins and the operators' clients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VideoOS.Platform.AccessControl.Plugin;

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID source);

    public class Message
    {
        public Message(string messageId, object data)
        {
            MessageId = messageId;
            Data = data;
        }

        public string MessageId { get; }
        public object Data { get; }
    }

    public class CommunicationIdFilter
    {
        public CommunicationIdFilter(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class MessageCommunication
    {
        private readonly List<KeyValuePair<CommunicationIdFilter, MessageReceiver>> _receivers = new List<KeyValuePair<CommunicationIdFilter, MessageReceiver>>();

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            lock (_receivers)
            {
                _receivers.Add(new KeyValuePair<CommunicationIdFilter, MessageReceiver>(filter, receiver));
            }
            return filter;
        }

        /// <summary>
        /// Delivers the message to every receiver whose filter id equals the message id, each on a
        /// thread pool thread, never on the sender's.
        /// </summary>
        public void TransmitMessage(Message message, FQID destination, FQID source, FQID related)
        {
            List<MessageReceiver> receivers;
            lock (_receivers)
            {
                receivers = _receivers.Where(r => r.Key.Id == message.MessageId).Select(r => r.Value).ToList();
            }
            foreach (MessageReceiver receiver in receivers)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // A receiver's failure is logged; it does not end the host.
                    try
                    {
                        receiver(message, destination, source);
                    }
                    catch (Exception e)
                    {
                        ACUtil.Log(true, "MessageCommunication", message.MessageId + ": " + e.Message);
                    }
                });
            }
        }
    }

    public static class MessageCommunicationManager
    {
        private static readonly Dictionary<string, MessageCommunication> _communications = new Dictionary<string, MessageCommunication>();

        public static void Start(string serverId)
        {
            lock (_communications)
            {
                if (!_communications.ContainsKey(serverId))
                    _communications.Add(serverId, new MessageCommunication());
            }
        }

        public static MessageCommunication Get(string serverId)
        {
            lock (_communications)
            {
                MessageCommunication communication;
                _communications.TryGetValue(serverId, out communication);
                return communication;
            }
        }
    }
}
