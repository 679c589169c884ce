/*
 * Payload wrappers and typed dispatchers that feed EventDispatcher<T> with cloneable items: one
 * carries no data and one carries a byte buffer. Each Post builds the item and hands it to the
 * base dispatcher, which later calls the handler with the payload.
 */
using System;
using Lanrilin.Framework.ISC.Core.Threading;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    internal class EmptyClass : ICloneable
    {
        public object Clone()
        {
            return new EmptyClass();
        }
    }
    public class BlobClass : ICloneable
    {
        public byte[] blob;
        /// <summary>
        /// Copies the bytes, so the caller may reuse or change its buffer after posting.
        /// </summary>
        public BlobClass(byte[] b)
        {
            blob = new byte[b.Length];
            Array.Copy(b, blob, b.Length);
        }

        /// <summary>
        /// Copies n bytes starting at offs; for example offs 4 and n 3 take b[4], b[5] and b[6].
        /// Out-of-range values throw from Array.Copy.
        /// </summary>
        public BlobClass(byte[] b, int offs, int n)
        {
            blob = new byte[n];
            Array.Copy(b, offs, blob, 0, n);
        }

        public object Clone()
        {
            return new BlobClass(blob);
        }
    }
    internal class VoidEventDispatcher : EventDispatcher<EmptyClass>
    {
        /// <summary>
        /// One instance is shared by every Post, and the handler never reads it.
        /// </summary>
        EmptyClass _ec = new EmptyClass();

        public VoidEventDispatcher(Action onEvent, string name)
            : base(ec => onEvent(), name)
        {
        }

        public void Post()
        {
            Post(_ec);
        }
    }
    public class BlobEventDispatcher : EventDispatcher<BlobClass>
    {
        public BlobEventDispatcher(Action<byte[]> onEvent, string name)
            : base(bc => onEvent(bc.blob), name)
        {
        }

        public void Post(byte[] blob)
        {
            Post(new BlobClass(blob));
        }

        public void Post(byte[] blob, int offs, int n)
        {
            Post(new BlobClass(blob, offs, n));
        }
    }
}
