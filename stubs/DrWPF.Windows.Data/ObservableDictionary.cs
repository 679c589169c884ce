// Stands in for Dr. WPF's ObservableDictionary<TKey, TValue> (DrWPF.Windows.Data, not served by the NuGet
// registry): a dictionary that tells bindings of each change. Entries keep the order they were added in; every
// change is announced as a Reset of the collection and as a change of Count and of the indexer ("Item[]").
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> _entries = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get
            {
                var index = IndexOf(key);
                if (index < 0)
                    throw new KeyNotFoundException();
                return _entries[index].Value;
            }
            set
            {
                var index = IndexOf(key);
                if (index < 0)
                    _entries.Add(new KeyValuePair<TKey, TValue>(key, value));
                else
                    _entries[index] = new KeyValuePair<TKey, TValue>(key, value);

                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public int Count => _entries.Count;

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private int IndexOf(TKey key)
        {
            var comparer = EqualityComparer<TKey>.Default;
            return _entries.FindIndex(e => comparer.Equals(e.Key, key));
        }
    }
}
