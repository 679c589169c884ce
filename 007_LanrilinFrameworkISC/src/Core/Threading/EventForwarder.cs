using System;

using Logger = Lanrilin.Framework.Logging.Logger;

namespace Lanrilin.Framework.ISC.Core.Threading
{
    /// <summary>
    /// Gestisce il forwarding verso un dispatcher di un event.
    /// </summary>
    public static class EventForwarder
    {
        /// <summary>
        /// Class for the implicit dispatcher
        /// </summary>
        public class DispatchedEvent : ICloneable
        {
            /// <summary>
            /// Stored as MulticastDelegate and invoked through DynamicInvoke, since the event
            /// argument type is not known here.
            /// </summary>
            internal MulticastDelegate Handler;
            internal object Args;
            internal object Sender;
            internal string Trace;
            internal Logger Logger;
            internal EventDispatcher<DispatchedEvent> Dispatcher;

            /// <summary>
            /// Ctor to create an event that can be dispatched
            /// </summary>
            /// <param name="h">The hanlder's method that will be evoked</param>
            /// <param name="s">The sender</param>
            /// <param name="a">The event arguments</param>
            public DispatchedEvent(MulticastDelegate h, object s, object a) { Handler = h; Args = a; Sender = s; }
            /// <summary>
            /// Ctor to create an event that can be dispatched
            /// </summary>
            /// <param name="h">The hanlder's method that will be evoked</param>
            /// <param name="s">The sender</param>
            /// <param name="a">The event arguments</param>
            /// <param name="trace">Trace</param>
            public DispatchedEvent(MulticastDelegate h, object s, object a, Logger logger, string trace) : this(h, s, a) { Trace = trace; Logger = logger; }

            public DispatchedEvent(MulticastDelegate h, object s, object a, Logger logger, string trace, EventDispatcher<DispatchedEvent> dispatcher) : this(h, s, a, logger, trace) { Dispatcher = dispatcher; }

            /// <summary>
            /// Hands back the same instance instead of a copy, so everything that clones it shares
            /// the sender and args.
            /// </summary>
            public object Clone() { return this; }
        }

        /// <summary>
        /// Collega un dispatcher implicto a un dispatching context (implicit or explicit)
        /// </summary>
        /// <param name="context">Il dispatching context a cui viene collegato il dispatcher implicito</param>
        /// <param name="name">nome nel thread che instanzia il dispatcher</param>
        internal static EventDispatcher<DispatchedEvent> AttachDispatcher(IDispatchingContext context, string name)
        {
            // Every item this dispatcher receives is run by Execute.
            EventDispatcher<DispatchedEvent> dispatcher = new EventDispatcher<DispatchedEvent>(Execute, name);
            context.AddDispatcher<DispatchedEvent>(dispatcher);
            return dispatcher;
        }

        /// <summary>
        /// Scollega un dispatcher implicto da un dispatching context (implicit or explicit)
        /// </summary>
        /// <param name="context">Il dispatching context da cui viene scollegato il dispatcher implicito</param>
        internal static void DetachDispatcher(IDispatchingContext context, EventDispatcher<DispatchedEvent> dispatcher)
        {
            context.RemoveDispatcher<DispatchedEvent>(dispatcher);
        }

        /// <summary>
        /// Manda a eseguire l'event fornito, per parte dello stesso chiamante.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler">L'handler da eseguire</param>
        /// <param name="sender">Il sender del messaggio</param>
        /// <param name="e">Gli argomenti delll'evento</param>
        /// <param name="logger">Il logger di supporto per l'eventuale messaggio di trace</param>
        /// <param name="trace">Messaggio opzionale di trace da emettere se deve avvenire il dispatching</param>
        public static void Fire<T>(EventHandler<T> handler, Object sender, T e, Logger logger, string trace) where T : EventArgs
        {
            // Runs the handler on the caller's thread. A handler exception skips the second trace
            // line and goes to the caller.
            if (logger != null) logger.WriteDebug("Calling Event Handlers: {0}", trace);
            if (handler != null) handler(sender, e);
            if (logger != null) logger.WriteDebug("Called Event Handlers: {0}", trace);
        }

        /// <summary>
        /// Manda a eseguire l'event fornito, per parte dello stesso chiamante.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler">L'handler da eseguire</param>
        /// <param name="sender">Il sender del messaggio</param>
        /// <param name="e">Gli argomenti delll'evento</param>
        public static void Fire<T>(EventHandler<T> handler, Object sender, T e) where T : EventArgs
        {
            if (handler != null) handler(sender, e);
        }

        /// <summary>
        /// Introduce in dispatching (su un dispatcher esplicito) l'esecuzione di un event.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler">Il delegato relativo all'handler dell'evento</param>
        /// <param name="sender">Il sender comunicato all'evento</param>
        /// <param name="e">Gli argomenti comunicati all'evento</param>
        /// <param name="logger">Il logger di supporto per l'eventuale messaggio di trace</param>
        /// <param name="trace">Messaggio opzionale di trace da emettere se deve avvenire il dispatching</param>
        public static void Dispatch<T>(EventDispatcher<DispatchedEvent> dispatcher, EventHandler<T> handler, Object sender, T e, Logger logger, string trace) where T : EventArgs
        {
            if (dispatcher != null && handler != null)
                dispatcher.Post(new DispatchedEvent(handler, sender, e, logger, trace, dispatcher));
        }

        /// <summary>
        /// Introduce in dispatching (su un dispatcher esplicito) l'esecuzione di un event.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler">Il delegato relativo all'handler dell'evento</param>
        /// <param name="sender">Il sender comunicato all'evento</param>
        /// <param name="e">Gli argomenti comunicati all'evento</param>
        public static void Dispatch<T>(EventDispatcher<DispatchedEvent> dispatcher, EventHandler<T> handler, Object sender, T e) where T : EventArgs
        {
            if (dispatcher != null && handler != null)
                dispatcher.Post(new DispatchedEvent(handler, sender, e));
        }

        internal static void Execute(DispatchedEvent obj)
        {
            // When Trace and Logger are set, Dispatcher must also be set, or this line throws; only
            // the six-argument constructor sets all three together.
            if (obj.Trace != null && obj.Logger != null) obj.Logger.WriteDebug("Calling Event Handlers ({0} events still queued): {1}", obj.Dispatcher.EventCount, obj.Trace);
            // The cast throws if Args is not an EventArgs. DynamicInvoke wraps handler exceptions
            // in TargetInvocationException.
            obj.Handler.DynamicInvoke(new object[] { obj.Sender, (EventArgs)obj.Args });
            if (obj.Trace != null && obj.Logger != null) obj.Logger.WriteDebug("Called Event Handlers: {0}", obj.Trace);
        }

        /// <summary>
        /// Forwarding sincrono condizionato in funzione di un dispatcher passato come parametro.
        /// </summary>
        /// <param name="dispatcher">Il dispatcher che potrebbe essere null (qui viene fatto il check)</param>
        /// <param name="handler">L'handler dell'evento da comunicare - Se null non succede nulla.</param>
        /// <param name="sender">Il sender comunicato all'evento</param>
        /// <param name="e">Gli argomenti comunicati all'evento</param>
        /// <param name="logger">Il logger di supporto per l'eventuale messaggio di trace</param>
        /// <param name="trace">Messaggio opzionale di trace da emettere se deve avvenire il dispatching</param>
        public static void Forward<T>(EventDispatcher<DispatchedEvent> dispatcher, EventHandler<T> handler, Object sender, T e, Logger logger, string trace) where T : EventArgs
        {
            
            // With a dispatcher the handler runs later on another thread; without one it runs here
            // before this call returns.
            if (dispatcher != null) Dispatch<T>(dispatcher, handler, sender, e, logger, trace);
            else Fire<T>(handler, sender, e, logger, trace);
        }

        /// <summary>
        /// Forwarding sincrono condizionato in funzione di un dispatcher passato come parametro.
        /// </summary>
        /// <param name="dispatcher">Il dispatcher che potrebbe essere null (qui viene fatto il check)</param>
        /// <param name="handler">L'handler dell'evento da comunicare - Se null non succede nulla.</param>
        /// <param name="sender">Il sender comunicato all'evento</param>
        /// <param name="e">Gli argomenti comunicati all'evento</param>
        public static void Forward<T>(EventDispatcher<DispatchedEvent> dispatcher, EventHandler<T> handler, Object sender, T e) where T : EventArgs
        {
            if (dispatcher != null) Dispatch<T>(dispatcher, handler, sender, e);
            else Fire<T>(handler, sender, e);
        }
    }
}
