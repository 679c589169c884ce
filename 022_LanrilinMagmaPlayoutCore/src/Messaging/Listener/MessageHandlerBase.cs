/*
 * Base for message handlers: the dispatcher calls CanHandleMessage first and calls ParseMessage
 * only on a match, returning its success flag.
 */
namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{
    public abstract class MessageHandlerBase
    {

        public MessageHandlerBase()
        {
            Logger = new StandardMessageProgressLogger();
        }

        public IMessageProgressLogger Logger { get; set; }
        public abstract bool CanHandleMessage(MessageItem mi, MessageListener ml, object argument);
        public abstract bool ParseMessage(MessageItem mi, MessageListener ml, object argument);


    }
}
