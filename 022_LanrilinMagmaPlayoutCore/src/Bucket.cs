/*
 * Holds an ordered, serializable list of Graphic objects and relays two kinds of change to its
 * listeners. List edits from the inner ObservableCollection are re-raised as CollectionChanged
 * with this bucket as sender. Property changes of each contained graphic are re-raised as
 * FormDataChanged. Each path that adds a graphic subscribes to its PropertyChanged and each path
 * that removes one unsubscribes, so only graphics in the list feed FormDataChanged. Null graphics
 * are turned away by the compatibility check, and index errors are swallowed rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using Lanrilin.Framework.Logging;

// ReSharper disable once CheckNamespace

namespace Lanrilin.Magma.Playout.Core
{
    /// <summary>
    /// IsReference keeps shared Graphic instances as single objects when the bucket is serialized.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Bucket : IExtensibleDataObject,
                              IList<Graphic>, INotifyCollectionChanged
    {
        [DataMember(Name = "GraphicsList")]
        ObservableCollection<Graphic> m_gfxList = new ObservableCollection<Graphic>();

        public Bucket()
        {
            Init();
        }

        /// <summary>
        /// This is the only gate for Add, Insert and the indexer setter; it rejects null and
        /// accepts any other graphic.
        /// </summary>
        public bool IsGfxCompatible(Graphic gfx)
        {
            return gfx != null;
        }

        private static Logger Log
        {
            get { return Logger.Get("Core"); }
        }

#region IExtensibleDataObject Members
        public ExtensionDataObject ExtensionData { get; set; }
#endregion

        [DataMember]
        public object Metadata { get; set; }

        /// <summary>
        /// DataContractSerializer does not run the constructor, so the event wiring is done here
        /// once the list has been restored.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            Init();
        }

#region Init
        void Init()
        {
            m_gfxList.CollectionChanged += InnerCollectionChanged;

            foreach (Graphic g in m_gfxList)
                g.PropertyChanged += GraphicPropertyChanged;
        }
#endregion

#region INotifyCollectionChanged
        void InnerCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }
        public event NotifyCollectionChangedEventHandler CollectionChanged;
#endregion

#region INotifyPropertyChanged
        void GraphicPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new args object is built so listeners see the bucket as sender, with only the
            // property name of whichever graphic changed.
            FormDataChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }
        public event PropertyChangedEventHandler FormDataChanged;
#endregion

#region IList<Graphic> Members

        public int Count
        {
            get { return m_gfxList.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public Graphic this[int index]
        {
            get
            {
                // An out-of-range index yields null instead of an exception, so callers must check
                // the result.
                try
                {
                    return m_gfxList[index];
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
            set
            {
                // A null value, or an index outside the list, leaves the list and its
                // subscriptions as they were.
                if (IsGfxCompatible(value))
                {
                    try
                    {
                        // Replacing an item attaches the new graphic and detaches the old one.
                        m_gfxList[index].PropertyChanged -= GraphicPropertyChanged;
                        m_gfxList[index] = value;
                        value.PropertyChanged += GraphicPropertyChanged;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        ;
                    }
                }
            }
        }

        public void Add(Graphic item)
        {
            if (IsGfxCompatible(item))
            {
                m_gfxList.Add(item);
                item.PropertyChanged += GraphicPropertyChanged;
            }
        }

        /// <summary>
        /// Clearing detaches the removed graphics, so they no longer raise FormDataChanged.
        /// </summary>
        public void Clear()
        {
            foreach (Graphic g in m_gfxList)
                g.PropertyChanged -= GraphicPropertyChanged;
            m_gfxList.Clear();
        }

        public bool Contains(Graphic item)
        {
            return m_gfxList.Contains(item);
        }

        public void CopyTo(Graphic[] array, int arrayIndex)
        {
            m_gfxList.CopyTo(array, arrayIndex);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_gfxList.GetEnumerator();
        }

        public IEnumerator<Graphic> GetEnumerator()
        {
            return m_gfxList.GetEnumerator();
        }

        public int IndexOf(Graphic item)
        {
            return m_gfxList.IndexOf(item);
        }

        public void Insert(int index, Graphic item)
        {
            // A null item is skipped and an index beyond Count is swallowed, while inserting at
            // exactly Count appends.
            try
            {
                if (IsGfxCompatible(item))
                {
                    m_gfxList.Insert(index, item);
                    item.PropertyChanged += GraphicPropertyChanged;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                ;
            }
        }
        /// <summary>
        /// Removes the item and detaches it from the property change notifications.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(Graphic item)
        {
            // The graphic is unsubscribed even when it is not in the list; the return value tells
            // whether it was actually removed.
            item.PropertyChanged -= GraphicPropertyChanged;

            return m_gfxList.Remove(item);
        }

        /// <summary>
        /// Removes the item at the given index and detaches it from the property change notifications.
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            // An out-of-range index is ignored, and because the unsubscribe comes first, it fails
            // before any list change.
            try
            {
                m_gfxList[index].PropertyChanged -= GraphicPropertyChanged;
                m_gfxList.RemoveAt(index);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

#endregion
    }
}
