using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Command;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;
using System;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
    /// <summary>
    /// IRemotableCollection interface for collections 
    /// </summary>
    /// <typeparam name="T">Type of the collection</typeparam>
    public interface IRemotableCollection<T> : IDevicableCollection<T>
        where T : class, IMessage, IStorable, new ()
    {
        /// <summary>
        /// Allowed operations on the collection
        /// </summary>
        Command.CollectionCommandOperations[] AllowedOperations { get; }

        /// <summary>
        /// Event that is thrown just before performing a command
        /// </summary>
        event EventHandler<RemoteCollectionEventArgs<T>> Executing;

        /// <summary>
        /// Activates the receiver of Remote Collection on the server
        /// </summary>
        /// <param name="scope">The shared memory scope</param>
        /// <param name="subject">The shared memory subject</param>
        /// <param name="endpoints">Endpoints through which the communication with the remote collection peers shall take place</param>
        /// <param name="allowedOperations">The operations which the remote peers shall be allowed to perform on the local collection</param>
        void ActivateReceiver(string scope, string subject, EndpointAddress[] endpoints, Command.CollectionCommandOperations[] allowedOperations = null);

        /// <summary>
        /// Deactivates the receiver of Remote Collection on the server
        /// </summary>
        void DeactivateReceiver();

        /// <summary>
        /// Performs a query on the collection 
        /// </summary>
        /// <param name="query">Query by key of the collection</param>
        /// <returns>List of static type 'T' defined for the collection</returns>
        IEnumerableByKey<T> Query(CollectionQuery query);
    }
}
