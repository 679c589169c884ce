using System.Collections.Generic;

using Lanrilin.Framework.Monitoring.Exposers;

using Lanrilin.Framework.ISC;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Data.Shared;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote {
    /// <summary>
    /// Wraps a target collection. Plain queries go straight to the target, while shared commands go
    /// through the conflict manager.
    /// </summary>
    internal class SharedCollectionReceiver<T> : IDevicableCollection<T> where T : class, IMessage, IStorable, new() {
        private ConflictManager<SharedCollectionCommand<T>> _conflictManager;
        private IDevicableCollection<T> _target;

        /// <summary>
        /// Delegates to the target, so the definition always matches the wrapped collection.
        /// </summary>
        public CollectionDefinition Definition {get {return _target.Definition;} }


        public SharedCollectionReceiver(IDevicableCollection<T> target, ConflictManager<SharedCollectionCommand<T>> conflictManager) {
            _target = target;
            _conflictManager = conflictManager;
        }

        /// <summary>
        /// Responds to a query. The results is not returned, rather pushed to the out parameter.
        /// </summary>
        /// <param name="command">The query to respond to</param>
        /// <param name="results">The results of the query</param>
        /// <returns>A boolean indicating the success of the operation</returns>
        public bool Perform(CollectionCommand<T> command, out IEnumerable<T> results) {
            // Collection queries do not pass through conflict resolution and see only the state of
            // the local target.
            return _target.Perform(command, out results);
        }

        /// <summary>
        /// Performs a shared command
        /// </summary>
        /// <returns><c>true</c>, if command was performed, <c>false</c> otherwise.</returns>
        /// <param name="command">The command</param>
        public bool Perform( ICommand command )
        {
            // Shared commands are handed to the conflict manager instead of the target, so whether
            // and when they apply is decided there.
            return _conflictManager.Perform(command);
        }
    }
}
