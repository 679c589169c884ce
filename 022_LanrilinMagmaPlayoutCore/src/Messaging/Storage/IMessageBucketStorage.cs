/*
 * Extends the bucket queue contract with Create for named buckets.
 */
using System;

namespace Lanrilin.Magma.Playout.Core.Messaging.Storage
{
    public interface IMessageBucketStorage : IMessageBucketQueue, IDisposable
    {
        void Create(string name);
    }
}
