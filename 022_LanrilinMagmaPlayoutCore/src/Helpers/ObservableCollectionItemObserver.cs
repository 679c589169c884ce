/*
 * Relays PropertyChanged from every item of an observable collection through one event, keeping
 * the per-item subscriptions in step with the collection's contents. A set of subscribed items
 * prevents double subscription. Each collection change re-derives subscriptions from the current
 * contents rather than from the event's item lists. Dispose detaches from the collection and from
 * every subscribed item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Lanrilin.Magma.Playout.Core.Helpers
{
    public class ObservableCollectionItemObserver<T> : INotifyPropertyChanged, IDisposable where T : INotifyPropertyChanged
    {
        /// <summary>
        /// Items currently subscribed; membership uses T's equality, so two distinct items that are
        /// equal by Equals share one subscription.
        /// </summary>
        private HashSet<T> m_SubscribedObjects = new HashSet<T>();

        public ObservableCollectionItemObserver(ObservableCollection<T> collection)
        {
            Collection = collection;

            Collection.CollectionChanged += CollectionCollectionChanged;

            foreach (T item in Collection)
                Subscribe(item);
        }

        public ObservableCollection<T> Collection { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            // Item handlers are detached along with the collection handler.
            Collection.CollectionChanged -= CollectionCollectionChanged;
            foreach (var item in m_SubscribedObjects.ToArray())
                Unsubscribe(item);
        }

        private void Subscribe(T item)
        {
            if (m_SubscribedObjects.Contains(item))
                return;

            item.PropertyChanged += item_PropertyChanged;
            m_SubscribedObjects.Add(item);
        }

        private void Unsubscribe(T item)
        {
            if (m_SubscribedObjects.Contains(item) == false)
                return;

            item.PropertyChanged -= item_PropertyChanged;
            m_SubscribedObjects.Remove(item);
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var handler = PropertyChanged;
            // Forwards the item as sender, so listeners can see which item changed.
            handler?.Invoke(sender, e);
        }


        /// <summary>
        /// Handles changes in the parent collection. Add event handlers for anything that got added and remove 
        /// handlers for anything that was removed
        /// </summary>
        private void CollectionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Comparing against the whole collection covers Reset as well as add, remove, move and
            // replace, and an item present twice in the collection gets one subscription.
            var newItems = new HashSet<T>(Collection);
            foreach (var newItem in newItems)
                Subscribe(newItem);

            // Enumerates a copy because Unsubscribe removes from the set during the loop.
            foreach (var lostItem in m_SubscribedObjects.ToArray())
            {
                if (!newItems.Contains(lostItem))
                    Unsubscribe(lostItem);
            }
        }
    }
}
