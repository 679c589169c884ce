/*
 * Declares operations on named message buckets: overwrite or read a whole MessageBucket, queue,
 * extract or reserve a single MessageItem, and read a Bucket view. Implementations are disposable.
 */
using System;
using Lanrilin.Magma.Playout.Core.Messaging.Storage;

// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.Messaging
{
	public interface IMessageBucketQueue : IDisposable		
	{
        void Overwrite(string name, MessageBucket bucket);
		MessageBucket Read(string name);
		void Queue(string name, MessageItem message);
        MessageItem Extract(string name, bool failure = false, string requestorid = null);
        MessageItem Reserve(string name, string requestorid);

        Bucket ReadAsBucket(string name);
	}
}
