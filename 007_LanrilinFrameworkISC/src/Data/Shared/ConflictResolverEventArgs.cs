/*
 * Event data for conflict resolution. The base class carries a relevance string, and the generic
 * subclass adds a command of type T. The constructors set both once, and the setters are private.
 */
using System;

namespace Lanrilin.Framework.ISC.Data.Shared
{
    public class ConflictResolverEventArgs : EventArgs
    {
        public string Relevance { get; private set; }

        public ConflictResolverEventArgs(string relevance)
        {
            this.Relevance = relevance;
        }
    }

    public class ConflictResolverEventArgs<T> : ConflictResolverEventArgs
    {
        public T Command { get; private set; }

        public ConflictResolverEventArgs(string relevance, T command)
            : base(relevance)
        {
            this.Command = command;
        }
    }
}
