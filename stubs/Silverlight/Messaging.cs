// Stand-in for Silverlight's System.Windows.Messaging: local messaging within this process. A
// sender's message goes at once to the receiver that listens under its name.
using System;
using System.Collections.Generic;

namespace System.Windows.Messaging
{
    public enum ReceiverNameScope
    {
        Global
    }

    public class ListenFailedException : Exception
    {
        internal ListenFailedException(String message) : base(message)
        {
        }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(String message)
        {
            Message = message;
        }

        public String Message { get; private set; }
        public String Response { get; set; }
    }

    public class LocalMessageReceiver
    {
        public static readonly IEnumerable<String> AnyDomain = new String[] { "*" };
        internal static readonly Dictionary<String, LocalMessageReceiver> Listening = new Dictionary<String, LocalMessageReceiver>();

        private readonly String receiverName;

        /// <summary>
        /// The name scope and the allowed sender domains are ignored, so any sender in the process
        /// reaches this receiver by name alone.
        /// </summary>
        public LocalMessageReceiver(String receiverName, ReceiverNameScope nameScope, IEnumerable<String> allowedSenderDomains)
        {
            this.receiverName = receiverName;
        }

        public Boolean DisableSenderTrustCheck { get; set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public void Listen()
        {
            lock (Listening)
            {
                if (Listening.ContainsKey(receiverName))
                    throw new ListenFailedException("Another receiver already listens under the name " + receiverName);
                Listening.Add(receiverName, this);
            }
        }

        internal String Receive(String message)
        {
            MessageReceivedEventArgs args = new MessageReceivedEventArgs(message);
            if (MessageReceived != null)
                MessageReceived(this, args);
            return args.Response;
        }
    }

    public class SendCompletedEventArgs : EventArgs
    {
        internal SendCompletedEventArgs(String response, Exception error)
        {
            Response = response;
            Error = error;
        }

        public String Response { get; private set; }
        public Exception Error { get; private set; }
    }

    public class LocalMessageSender
    {
        private readonly String receiverName;

        public LocalMessageSender(String receiverName)
        {
            this.receiverName = receiverName;
        }

        public event EventHandler<SendCompletedEventArgs> SendCompleted;

        // Delivers on the caller's thread, then raises SendCompleted.
        public void SendAsync(String message)
        {
            LocalMessageReceiver receiver;
            lock (LocalMessageReceiver.Listening)
            {
                LocalMessageReceiver.Listening.TryGetValue(receiverName, out receiver);
            }
            // Silverlight reports an undelivered message with a SendFailedException; this stub
            // reports an InvalidOperationException and puts no size limit on the message.
            SendCompletedEventArgs args = receiver == null
                ? new SendCompletedEventArgs(null, new InvalidOperationException("No receiver listens under the name " + receiverName))
                : new SendCompletedEventArgs(receiver.Receive(message), null);
            if (SendCompleted != null)
                SendCompleted(this, args);
        }
    }
}
