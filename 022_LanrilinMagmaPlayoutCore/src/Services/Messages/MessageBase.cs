/*
 * MessageBase pairs a key with a context and turns them into the string key and value a sender
 * transmits; subclasses can override OnGetValue to change how the value is produced.
 */
using IContext = Lanrilin.Magma.Playout.Core.Services.Messages.IMessageContext;

namespace Lanrilin.Magma.Playout.Core.Services.Messages
{
    public abstract class MessageBase<TKey, TMessageContext> where TMessageContext : IContext
    {
        private TKey _key;
        private TMessageContext _messageContext;

        public string Key
        {
            get { return _key.ToString(); }
        }

        public string Value
        {
            // Recomputed on every read, not cached.
            get { return OnGetValue(_messageContext); }
        }

        public MessageBase(TKey key, TMessageContext messageContext)
        {
            _key = key;
            _messageContext = messageContext;
        }

        protected virtual string OnGetValue(TMessageContext messageContext)
        {
            return messageContext.GetValue();
        }
    }
}
