/*
 * Routes each dequeued message to the first registered handler that claims it, trying handlers in
 * registration order, and logs a warning when none does.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{
    public class MessageDispatcher
    {
        private IMessageProgressLogger m_Logger;
        private List<MessageHandlerBase> m_Parsers = new List<MessageHandlerBase>();

        public MessageDispatcher(IMessageProgressLogger logger)
        {
            m_Logger = logger ?? new StandardMessageProgressLogger();
        }

        public void RegisterHandler(MessageHandlerBase parser)
        {
            // The handler's logger is replaced with the dispatcher's, overriding the default each
            // handler creates.
            parser.Logger = m_Logger;
            m_Parsers.Add(parser);
        }


        public bool ListenerCallback(MessageItem mi, MessageListener ml)
        {
            // Passes a null argument, so handlers that need one, such as the preview handlers that
            // need a GraphicServer, decline the message.
            return MultiRequestorCallback(mi, ml, null);
        }

        public bool MultiRequestorCallback(MessageItem mi, MessageListener ml, object obj)
        {
            foreach (var handler in m_Parsers)
            {
                // Once a handler matches, the handlers after it are never asked.
                if (handler.CanHandleMessage(mi, ml, obj))
                    return handler.ParseMessage(mi, ml, obj);
            }
            m_Logger.Write(TraceEventType.Warning, 0, "MessageDispatcher: Message not handled: {0}", mi.MessageType);
            return false;
        }


    }
}
