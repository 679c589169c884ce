/*
 * Checkpoint records how far a subscriber has synchronized as a version number plus a last-update
 * time, and Checkpoints<T> maps each partition name to one such position. Both types turn
 * themselves into bytes through ISCContext.Serializer, and their readers consume fields in the
 * order the writers emit them. Set and Reset change the instance in place and return it, so a
 * caller can update a dictionary entry and read the result in one expression.
 */
using System;
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data.Collections
{
    /// <summary>
    /// Describes the position of a subscriber which supports synchronization on a variable dataset coming from
    /// a remote publisher.  It simply contains a version number and a last update time.
    /// </summary>
    internal class Checkpoint : ISerializable, ICloneable
    {
        internal long Version;
        internal DateTime LastUpdated;

        /// <summary>
        /// Versions come from current UTC ticks, so a version drawn later is numerically larger as
        /// long as the system clock does not move backwards.
        /// </summary>
        internal static long NewVersion()
        {
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Zero version with DateTime.MinValue is the empty position, the same state Reset returns
        /// to.
        /// </summary>
        public Checkpoint()
        {
            Version = 0;
            LastUpdated = DateTime.MinValue;
        }

        public Checkpoint(long version, DateTime lastUpdated)
        {
            Version = version;
            LastUpdated = lastUpdated;
        }

        internal Checkpoint Set(Checkpoint c)
        {
            Version = c.Version;
            LastUpdated = c.LastUpdated;

            return this;
        }

        internal Checkpoint Set(long version, DateTime lastUpdated)
        {
            Version = version;
            LastUpdated = lastUpdated;

            return this;
        }


        internal Checkpoint Reset()
        {
            Version = 0;
            LastUpdated = DateTime.MinValue;

            return this;
        }

        /// <summary>
        /// Fields are read in the order Serialize writes them, version then time, with start
        /// advanced past each one.
        /// </summary>
        public void Deserialize(byte[] stream)
        {
            int start = 0;
            Version = ISCContext.Serializer.DeserializeLong(stream, ref start);
            LastUpdated = ISCContext.Serializer.DeserializeDatetime(stream, ref start);
        }

        public byte[] Serialize()
        {
            var bytes = new List<byte>();

            bytes.AddRange(ISCContext.Serializer.Serialize(Version));
            bytes.AddRange(ISCContext.Serializer.Serialize(LastUpdated));

            return (bytes.ToArray());
        }

        public object Clone()
        {
            // A memberwise copy is enough here because both fields are value types, so the clone
            // shares nothing with the source.
            return (Checkpoint)(MemberwiseClone());
        }
    }

    /// <summary>
    /// This class contains all the checkpoints table for a connectable class which supports synchronization.
    /// For stream connectables, checkpoints are Integer, for ordered sets are Binary (an array of byte)
    /// </summary>
    internal class Checkpoints<T> : Dictionary<string, T>, ISerializable, ICloneable
        where T : class, ISerializable, new()
    {
        public void Deserialize(byte[] stream)
        {
            // Existing entries are dropped first so the stream replaces the table rather than
            // merging into it.
            Clear();

            int start = 0;
            int count = ISCContext.Serializer.DeserializeInt(stream, ref start);

            for (int i = 0; i < count; i++)
            {
                string key = ISCContext.Serializer.DeserializeString(stream, ref start);
                T checkpoint = ISCContext.Serializer.Deserialize(stream, new T(), ref start);
                Add(key, checkpoint);
            }
        }
        public byte[] Serialize()
        {
            var bytes = new List<byte>();

            // The entry count goes first so Deserialize knows how many key and value pairs follow.
            bytes.AddRange(ISCContext.Serializer.Serialize(Keys.Count));

            foreach (var item in this)
            {
                bytes.AddRange(ISCContext.Serializer.Serialize(item.Key));
                bytes.AddRange(ISCContext.Serializer.Serialize(item.Value.Serialize()));
            }

            return (bytes.ToArray());
        }

        public object Clone()
        {
            var clone = new Checkpoints<T>();

            // Each value is cloned too, so with Checkpoint values, resetting an entry in the copy
            // leaves the original untouched.
            foreach (var item in this)
                clone.Add(item.Key, (T)item.Value.Clone());

            return (clone);
        }
    }
}
