/*
 * A serializable list of message items that hands every IList operation to an inner observable
 * collection, and can also convert its items into a Bucket of their graphics.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanrilin.Magma.Playout.Core.Messaging
{
    /// <summary>
    /// IsReference = true makes the data contract serializer keep object identity, so an item or
    /// graphic referenced twice is written once and deserialized as one shared instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class MessageBucket : IList<MessageItem>
    {
        /// <summary>
        /// Serialized under the name GraphicsList; as the only data member, it is the whole
        /// persisted state.
        /// </summary>
        [DataMember(Name = "GraphicsList")]
        private ObservableCollection<MessageItem> m_gfxList = new ObservableCollection<MessageItem>();

        public int IndexOf(MessageItem item)
        {
            return m_gfxList.IndexOf(item);
        }

        public void Insert(int index, MessageItem item)
        {
            m_gfxList.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            m_gfxList.RemoveAt(index);
        }

        public MessageItem this[int index]
        {
            get
            {
                return m_gfxList[index];
            }
            set
            {
                m_gfxList[index] = value;
            }
        }

        public void Add(MessageItem item)
        {
            m_gfxList.Add(item);
        }

        public void Clear()
        {
            m_gfxList.Clear();
        }

        public bool Contains(MessageItem item)
        {
            return m_gfxList.Contains(item);
        }

        public void CopyTo(MessageItem[] array, int arrayIndex)
        {
            m_gfxList.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return m_gfxList.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(MessageItem item)
        {
            return m_gfxList.Remove(item);
        }

        public IEnumerator<MessageItem> GetEnumerator()
        {
            return m_gfxList.GetEnumerator();
        }

        /// <summary>
        /// Items without a Graphic are skipped, so three items of which one has a null Graphic give
        /// a Bucket of two. Without cloneItems, the Bucket holds the same Graphic instances as the
        /// items, so a change through either is visible in both.
        /// </summary>
        public Bucket AsBucket(bool cloneItems = false)
        {
            Bucket ret = new Bucket();
            foreach (var gi in m_gfxList)
            {
                if (gi.Graphic != null)
                {
                    if (cloneItems)
                        ret.Add(gi.Graphic.Clone() as Graphic);
                    else
                        ret.Add(gi.Graphic);
                }
            }
            return ret;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_gfxList.GetEnumerator();
        }

    }


}
