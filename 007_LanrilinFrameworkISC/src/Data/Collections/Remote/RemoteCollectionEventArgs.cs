using System.ComponentModel;

using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote {
    /// <summary>
    /// Describes an event involving a collection which is being queried.
    /// </summary>
    public class RemoteCollectionEventArgs<T> : CancelEventArgs where T : class, System.ICloneable {
        /// <summary>
        /// The query to return a response to
        /// </summary> 
        public QueryService<CollectionCommand<T>, CollectionCommandResponse<T>>.Query Query { get; internal set; }
        /// <summary>
        /// The command to execute
        /// </summary> 
        public CollectionCommand<T> Command { get; internal set; }

        /// <summary>
        /// The event is cancellable through CancelEventArgs, so a handler can set Cancel before the
        /// query is answered.
        /// </summary>
        public RemoteCollectionEventArgs(QueryService<CollectionCommand<T>, CollectionCommandResponse<T>>.Query query, CollectionCommand<T> command) {
            Query = query; this.Command = command;
        }
    }
}
