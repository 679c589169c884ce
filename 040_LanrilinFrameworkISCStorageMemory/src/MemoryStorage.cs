using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;

namespace ISC.Storage.Memory
{
    /// <summary>
    /// A collection's items in the process, in the order they were added. Items are copied in and
    /// out, so a caller's later change to its own item does not reach the storage; a stored item is
    /// never changed in place (an update stores a new copy). Lookups compare the values of the
    /// given key, the primary key when none is given. Each change raises CollectionChanging (a
    /// handler may cancel it, and sees the copy that is about to be stored) and then
    /// CollectionChanged, on the caller's thread and outside the storage's lock.
    /// </summary>
    internal class MemoryStorage<T> : IStorage<T> where T : class, IStorable, ISerializable
    {
        /// <summary>
        /// The open storages by collection identifier, for GetCount.
        /// </summary>
        private static readonly Dictionary<string, MemoryStorage<T>> Open = new Dictionary<string, MemoryStorage<T>>();

        private readonly List<T> _items = new List<T>();
        private readonly object _sync = new object();

        public CollectionDefinition Definition { get; private set; }

        public int Count
        {
            get { lock (_sync) return _items.Count; }
        }

        public event EventHandler<LocalCollectionChangingEventArgs<T>> CollectionChanging;
        public event EventHandler<LocalCollectionChangedEventArgs<T>> CollectionChanged;

        /// <summary>
        /// Nothing outlives the process, so a storage always starts empty.
        /// </summary>
        public FormerStorageStatus Create(CollectionDefinition definition, T prototype, bool discard)
        {
            Definition = definition;
            lock (Open)
                Open[definition.Identifier] = this;
            return FormerStorageStatus.Discarded;
        }

        public int GetCount(CollectionDefinition definition, string storageIdentifier)
        {
            MemoryStorage<T> storage;
            lock (Open)
                Open.TryGetValue(string.IsNullOrEmpty(storageIdentifier) ? definition.Identifier : storageIdentifier, out storage);
            return storage == null ? 0 : storage.Count;
        }

        public void Flush()
        {
        }

        #region Changes

        public void Add(T item)
        {
            var stored = (T)item.Clone();
            var changing = new LocalCollectionChangingEventArgs<T>(PartitionOf(stored), LocalCollectionOperations.Add, stored);
            if (!OnChanging(changing))
                return;
            // an item already stored under the same primary key is replaced, still as an Add
            lock (_sync)
            {
                var index = IndexOf(stored, Definition.PrimaryKey);
                if (index < 0)
                    _items.Add(stored);
                else
                    _items[index] = stored;
            }
            OnChanged(new LocalCollectionChangedEventArgs<T>(changing.Partition, LocalCollectionOperations.Add, stored));
        }

        public void Clear()
        {
            var changing = new LocalCollectionChangingEventArgs<T>("*", LocalCollectionOperations.Reset);
            if (!OnChanging(changing))
                return;
            lock (_sync)
                _items.Clear();
            OnChanged(new LocalCollectionChangedEventArgs<T>("*", LocalCollectionOperations.Reset, changing.LastUpdatedBy));
        }

        public bool Remove(T searchItem, KeyDefinition key = null)
        {
            var found = Find(searchItem, key);
            if (found == null)
                return false;
            var changing = new LocalCollectionChangingEventArgs<T>(PartitionOf(found), LocalCollectionOperations.Remove, found);
            if (!OnChanging(changing))
                return false;
            Swap(found, null);
            OnChanged(new LocalCollectionChangedEventArgs<T>(changing.Partition, LocalCollectionOperations.Remove, found));
            return true;
        }

        /// <summary>
        /// The new item's fields are written over a copy of the stored one, so the fields it does
        /// not carry (a removal carries only the key) keep their stored values.
        /// </summary>
        public bool Update(T searchItem, T newItem, KeyDefinition key = null)
        {
            var found = Find(searchItem, key);
            return found != null && Replace(found, newItem);
        }

        private bool Replace(T found, T newItem)
        {
            var merged = (T)found.Clone();
            merged.FromStorable(newItem.ToStorable());
            var changing = new LocalCollectionChangingEventArgs<T>(PartitionOf(merged), LocalCollectionOperations.Replace, merged, found);
            if (!OnChanging(changing))
                return false;
            Swap(found, merged);
            OnChanged(new LocalCollectionChangedEventArgs<T>(changing.Partition, LocalCollectionOperations.Replace, merged, found));
            return true;
        }

        public void Set(T item, KeyDefinition key = null)
        {
            Set(item, item, key);
        }

        public void Set(T searchItem, T item, KeyDefinition key = null)
        {
            var found = Find(searchItem, key);
            if (found == null)
                Add(item);
            else
                Replace(found, item);
        }

        #endregion

        #region Lookups

        public bool Contains(T searchItem, KeyDefinition key = null)
        {
            return Find(searchItem, key) != null;
        }

        public T GetItem(T searchItem, KeyDefinition key = null)
        {
            var found = Find(searchItem, key);
            if (found == null)
                throw new KeyNotFoundException("No items found with the specified key");
            return (T)found.Clone();
        }

        public bool TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null)
        {
            var found = Find(searchItem, key);
            foundItem = found == null ? null : (T)found.Clone();
            return found != null;
        }

        public bool TryGetItem(T searchItem, KeyDefinition key, out T foundItem)
        {
            return TryGetItem(searchItem, out foundItem, key);
        }

        public IEnumerableByKey<T> EnumerateBy(KeyDefinition key)
        {
            var orders = key.Segments.Select(s => new CollectionQuery.ResultOrder(s.Field.Name, s.Order)).ToArray();
            return new Results(Snapshot().Sort(key, orders));
        }

        public IEnumerable<KeyValues> GetAllKeys(KeyDefinition key)
        {
            return Snapshot().Select(item => item.GetKeyValues(key)).ToList();
        }

        /// <summary>
        /// Every predicate must hold (AND); the orders and the limit apply after. Fields are named
        /// as in the collection's definition.
        /// </summary>
        public IEnumerableByKey<T> Query(CollectionQuery query)
        {
            var orders = query.Orders ?? new CollectionQuery.ResultOrder[0];
            var fields = query.Predicates.Select(p => p.Field).Concat(orders.Select(o => o.Field)).Distinct();
            var key = new KeyDefinition("query", false, fields.Select(f => new KeyDefinition.Segment(Definition.Fields[f])).ToArray());
            return new Results(Snapshot().Query(key, query.Predicates).Sort(key, orders).Limit(query.Limit));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new Results(Snapshot()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        public void Dispose()
        {
            lock (Open)
            {
                MemoryStorage<T> open;
                if (Definition != null && Open.TryGetValue(Definition.Identifier, out open) && open == this)
                    Open.Remove(Definition.Identifier);
            }
            lock (_sync)
                _items.Clear();
            CollectionChanging = null;
            CollectionChanged = null;
        }

        #region Helpers

        private string PartitionOf(T item)
        {
            return item.GetPartitionValues(Definition.Partition);
        }

        private int IndexOf(T searchItem, KeyDefinition key)
        {
            var values = searchItem.GetKeyValues(key);
            return _items.FindIndex(item => item.GetKeyValues(key).Equals(values));
        }

        private T Find(T searchItem, KeyDefinition key)
        {
            lock (_sync)
            {
                var index = IndexOf(searchItem, key ?? Definition.PrimaryKey);
                return index < 0 ? null : _items[index];
            }
        }

        /// <summary>
        /// Puts now (or nothing, when null) where the stored item old is.
        /// </summary>
        private void Swap(T old, T now)
        {
            lock (_sync)
            {
                var index = _items.FindIndex(item => ReferenceEquals(item, old));
                if (index < 0)
                    return;
                if (now == null)
                    _items.RemoveAt(index);
                else
                    _items[index] = now;
            }
        }

        private List<T> Snapshot()
        {
            lock (_sync)
                return _items.ToList();
        }

        private bool OnChanging(LocalCollectionChangingEventArgs<T> e)
        {
            var handler = CollectionChanging;
            if (handler != null)
                handler(this, e);
            return !e.Cancel;
        }

        private void OnChanged(LocalCollectionChangedEventArgs<T> e)
        {
            var handler = CollectionChanged;
            if (handler != null)
                handler(this, e);
        }

        #endregion

        /// <summary>
        /// The result of a lookup: copies of the items, taken when it is made.
        /// </summary>
        private class Results : IEnumerableByKey<T>
        {
            private readonly List<T> _items;

            internal Results(IEnumerable<T> items)
            {
                _items = items.Select(item => (T)item.Clone()).ToList();
            }

            public int CountItems
            {
                get { return _items.Count; }
            }

            public T ElementAt(int index)
            {
                return _items[index];
            }

            public KeyValues KeyAt(int index, KeyDefinition key)
            {
                return _items[index].GetKeyValues(key);
            }

            public object Min(FieldDefinition field)
            {
                return Pick(field, -1);
            }

            public object Max(FieldDefinition field)
            {
                return Pick(field, 1);
            }

            /// <summary>
            /// The field's lowest (sign -1) or highest (sign 1) value; null when there are no items.
            /// </summary>
            private object Pick(FieldDefinition field, int sign)
            {
                var key = new KeyDefinition(field.Name, false, new KeyDefinition.Segment(field));
                object best = null;
                for (var i = 0; i < _items.Count; i++)
                {
                    var value = _items[i].GetKeyValues(key)[field.Name];
                    if (i == 0 || TypeHelper.Compare(value, best) * sign > 0)
                        best = value;
                }
                return best;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return _items.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
