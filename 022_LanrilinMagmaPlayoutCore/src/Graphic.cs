/*
 * Graphic holds one playout graphic's settings (name, timing, destinations, template form with its
 * key/value form data, freeze state and group) as a data-contract object that raises
 * PropertyChanged whenever a setter actually changes a value. Lists and the XElement form are
 * compared by reference, so editing them in place raises nothing. Group and IsExpanded read and
 * write the GraphicGroup held in m_groupInfo, which GroupInfo can replace as a whole. Clone builds
 * a separate copy, and the two serialization hooks rebuild what constructors and field
 * initializers would otherwise set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace Lanrilin.Magma.Playout.Core
{
    /// <summary>
    /// IsReference = true makes the serializer write a shared Graphic once and refer back to it, so
    /// a graphic appearing several times in one graph is restored as a single object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Graphic : ICloneable, IExtensibleDataObject, INotifyPropertyChanged
    {
        #region PrivateFields
        private string m_name;
        private string m_description;
        private int m_duration;
        private List<string> m_destination;
        private List<string> m_availableDestination;
        private string m_thumbnail;
        private string m_icon;
        private int m_previewFrame;
        private bool m_isFrozen;
        private object m_frozenData;
        private XElement m_form;
        private bool m_refreshBeforeOnAir;
        private DateTime m_lastModifiedTime;
        private string m_sCallupCode;
        private bool m_bIsIn;
        private bool m_bRundownJump;
        #endregion
        #region properties
        [DataMember]
        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }
        [DataMember]
        public string Description
        {
            get { return m_description; }
            set
            {
                if (m_description != value)
                {
                    m_description = value;
                    RaisePropertyChanged("Description");
                }
            }
        }

        [DataMember]
        public int Duration
        {
            get { return m_duration; }
            set
            {
                if (m_duration != value)
                {
                    m_duration = value;
                    RaisePropertyChanged("Duration");
                }
            }
        }

        [DataMember]
        public List<string> Destination
        {
            get { return m_destination; }
            set
            {
                // Assigning the same list instance, or adding to it in place, raises no event;
                // only a different instance does.
                if (!ReferenceEquals(m_destination, value))
                {
                    m_destination = value;
                    RaisePropertyChanged("Destination");
                }
            }
        }

        public List<string> AvailableDestination
        {
            get { return m_availableDestination; }
            set
            {
                if (!ReferenceEquals(m_availableDestination, value))
                {
                    m_availableDestination = value;
                    RaisePropertyChanged("AvailableDestination");
                }
            }
        }

        [DataMember]
        public string Thumbnail
        {
            get { return m_thumbnail; }
            set
            {
                if (m_thumbnail != value)
                {
                    m_thumbnail = value;
                    RaisePropertyChanged("Thumbnail");
                }
            }
        }

        [DataMember]
        public string Icon
        {
            get { return m_icon; }
            set
            {
                if (m_icon != value)
                {
                    m_icon = value;
                    RaisePropertyChanged("Icon");
                }
            }
        }

        [DataMember]
        public int PreviewFrame
        {
            get { return m_previewFrame; }
            set
            {
                if (m_previewFrame != value)
                {
                    m_previewFrame = value;
                    RaisePropertyChanged("PreviewFrame");
                }
            }
        }

        [DataMember]
        public bool IsFrozen
        {
            get { return m_isFrozen; }
            set
            {
                if (m_isFrozen != value)
                {
                    m_isFrozen = value;
                    RaisePropertyChanged("IsFrozen");
                }
            }
        }

        [DataMember]
        public object FrozenData
        {
            get { return m_frozenData; }
            set
            {
                // object != compares references, so an equal but distinct value still counts as a
                // change.
                if (m_frozenData != value)
                {
                    m_frozenData = value;
                    RaisePropertyChanged("FrozenData");
                }
                // Runs on every assignment, even an unchanged one, so setting FrozenData always
                // clears the stale flag.
                AreFrozendDataStale = false;
            }
        }

        [DataMember]
        public XElement Form
        {
            get { return m_form; }
            set
            {
                if (!ReferenceEquals(m_form, value))
                {
                    m_form = value;
                    RaisePropertyChanged("Form");
                }
            }
        }

        [DataMember]
        public bool RefreshDataBeforeOnAir
        {
            get { return m_refreshBeforeOnAir; }
            set
            {
                if (m_refreshBeforeOnAir != value)
                {
                    m_refreshBeforeOnAir = value;
                    RaisePropertyChanged("RefreshDataBeforeOnAir");
                }
            }
        }

        [DataMember]
        public DateTime LastModifiedTime
        {
            get { return m_lastModifiedTime; }
            set
            {
                if (m_lastModifiedTime != value)
                {
                    m_lastModifiedTime = value;
                    RaisePropertyChanged("LastModifiedTime");
                }
            }
        }


        [DataMember]
        public string Group
        {
            get
            {
                // Name is null for a fresh GraphicGroup or after Group = null; the getter then
                // reports an empty string.
                if (m_groupInfo.Name == null) return "";
                return m_groupInfo.Name;
            }
            set
            {
                // The null test lets assigning null over a null Name still raise both events;
                // otherwise this is a plain inequality check.
                if (m_groupInfo.Name == null || m_groupInfo.Name != value)
                {
                    m_groupInfo.Name = value;
                    RaisePropertyChanged("Group");
                    // GroupInfo is announced too because the object it returns was changed in
                    // place.
                    RaisePropertyChanged("GroupInfo");
                }
            }
        }

        [DataMember]
        public bool? IsExpanded
        {
            get { return m_groupInfo.IsExpanded; }
            set
            {
                if (m_groupInfo.IsExpanded != value)
                {
                    m_groupInfo.IsExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                    RaisePropertyChanged("GroupInfo");
                }
            }
        }

        [DataMember]
        public string CallUpCode
        {
            get { return m_sCallupCode; }
            set
            {
                if (m_sCallupCode != value)
                {
                    m_sCallupCode = value;
                    RaisePropertyChanged("CallUpCode");
                }
            }
        }
        #endregion

        /// <summary>
        /// Init gives a new GUID Id, Group writes into the GraphicGroup from the field initializer,
        /// and FormData starts empty so the form-data helpers find a dictionary.
        /// </summary>
        public Graphic()
        {
            Init();
            Group = "Default Group";
            FormData = new Dictionary<string, object>();
        }

        /// <summary>
        /// The copy goes through the constructor, so it gets its own new Id. Lists, the form
        /// XElement, the FormData dictionary and the group become new objects, while FormData
        /// values and FrozenData stay shared references. PreviewFrame, IsIn and RundownJump are not
        /// assigned, so the copy keeps their defaults.
        /// </summary>
        public object Clone()
        {
            // Initializers run in written order: FrozenData's setter clears the stale flag, and
            // the later AreFrozendDataStale assignment restores the source's value.
            return new Graphic {
                Description = this.Description,
                Name = this.Name,
                Channel = this.Channel,
                Layer = this.Layer,
                Duration = this.Duration,
                AvailableDestination = AvailableDestination != null ? new List<string>(AvailableDestination) : null,
                Destination = Destination != null ? new List<string>(Destination) : null,
                Form = Form != null ? new XElement(Form) : null,
                FormData = new Dictionary<string, object>(FormData),
                LastModifiedTime = LastModifiedTime,
                IsComplete = IsComplete,
                Thumbnail = Thumbnail,
                TemplateId = TemplateId,
                FrozenData = FrozenData,
                IsFrozen = IsFrozen,
                NavigationData = GetCloneOf(NavigationData),
                Icon = Icon,
                RefreshDataBeforeOnAir = RefreshDataBeforeOnAir,
                AreFrozendDataStale = AreFrozendDataStale,
                GroupInfo = new GraphicGroup {Name = GroupInfo.Name, IsExpanded = GroupInfo.IsExpanded},
                CallUpCode = CallUpCode
            };
        }

        public override string ToString()
        {
            // Example: a graphic named Lower gives "[GFX Name:Lower, Id:" followed by its GUID and
            // "]"; a null name prints as <null>.
            return "[GFX Name:" + (Name ?? "<null>") + ", Id:" + Id + "]";
        }

        public bool HasFormData(string key)
        {
            return FormData.ContainsKey(key);
        }

        public object GetFormData(string key)
        {
            // A stored null and an absent key both return null; HasFormData tells them apart.
            if (!FormData.ContainsKey(key))
                return null;

            return FormData[key];
        }

        public T GetFormData<T>(string key)
        {
            // For a missing key, a reference-type T gets null but a value-type T makes the
            // unboxing cast throw, so check HasFormData first; a stored value of another type
            // throws InvalidCastException.
            return (T)GetFormData(key);
        }

        public void SetFormData(string key, object value)
        {
            // Computed before the write: a new key counts as a change, and an existing key is
            // compared by reference, so an int stored twice is boxed twice and still counts as
            // changed.
            bool hasChanged = !FormData.ContainsKey(key) || FormData[key] != value;
            FormData[key] = value;
            if (hasChanged)
            {
                RaisePropertyChanged("FormData");
                RaisePropertyChanged("FormDataKeys");
            }
        }

        /// <summary>
        /// Without a modifier this is private; DataMember still serializes it, and outside code
        /// reaches it only through the form-data methods.
        /// </summary>
        [DataMember]
        Dictionary<String, Object> FormData { get; set; }


        public List<string> FormDataKeys
        {
            // Returns a snapshot list, so changing it does not touch FormData.
            get { return FormData.Keys.ToList(); }
        }


        /// <summary>
        /// Not a DataMember, so a loaded graphic gets a fresh GUID from OnDeserializing, not the
        /// one it was saved with.
        /// </summary>
        public string Id { get; internal set; }

        [DataMember]
        public string Layer { get; set; }

        [DataMember]
        public string Channel { get; set; }

        [DataMember]
        public string TemplateId { get; set; }

        [DataMember]
        public bool IsComplete { get; set; }

        /// <summary>
        /// Deserialization skips field initializers, which is why OnDeserializing recreates this
        /// object.
        /// </summary>
        private GraphicGroup m_groupInfo = new GraphicGroup();

        public GraphicGroup GroupInfo
        {
            get { return m_groupInfo; }
            set
            {
                // A new group object can change both Group and IsExpanded at once, so all three
                // names are raised.
                if (!ReferenceEquals(m_groupInfo, value))
                {
                    m_groupInfo = value;
                    RaisePropertyChanged("Group");
                    RaisePropertyChanged("IsExpanded");
                    RaisePropertyChanged("GroupInfo");
                }
            }
        }

        /// <summary>
        /// IsIn and RundownJump have no DataMember, so they read false after loading.
        /// </summary>
        public bool IsIn
        {
            get { return m_bIsIn; }
            set
            {
                if (m_bIsIn != value)
                {
                    m_bIsIn = value;
                    RaisePropertyChanged("IsIn");
                }
            }
        }

        public bool RundownJump
        {
            get { return m_bRundownJump; }
            set
            {
                if (m_bRundownJump != value)
                {
                    m_bRundownJump = value;
                    RaisePropertyChanged("RundownJump");
                }
            }
        }

        [DataMember]
        public ICloneable NavigationData { get; set; }

        /// <summary>
        /// Used by Clone for NavigationData; the result of Clone is cast back, so it must itself be
        /// an ICloneable.
        /// </summary>
        private static ICloneable GetCloneOf(ICloneable orig)
        {
            return orig == null ? null : (ICloneable)orig.Clone();
        }

        #region IExtensibleDataObject

        /// <summary>
        /// Keeps members found in serialized data that this contract does not define, so they
        /// survive a read-then-write round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        #endregion


        #region INotify
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion  // INotify

        #region Serialization
        /// <summary>
        /// DataContractSerializer creates the object without running the constructor, so this gives
        /// it an Id and a group before Group and IsExpanded are written into it.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext c)
        {
            Init();
            GroupInfo = new GraphicGroup();
        }
        /// <summary>
        /// Runs after all members are read; Destination may be absent and AvailableDestination is
        /// never serialized, so both end up as empty lists.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            if (this.Destination == null)
                this.Destination = new List<string>();
            if (this.AvailableDestination == null)
                this.AvailableDestination = new List<string>();
        }
        #endregion  // Serialization

        void Init()
        {
            Id = Guid.NewGuid().ToString();
        }

        public bool AreFrozendDataStale { get; set; }

        #region PrivateMethods 
        private void RaisePropertyChanged(string propertyName)
        {
            // During deserialization nothing has subscribed yet, so setter calls made then raise
            // nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
