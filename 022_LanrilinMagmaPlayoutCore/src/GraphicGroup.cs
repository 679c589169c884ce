/*
 * Models a named group of graphics that a view can expand or collapse, raising PropertyChanged
 * whenever its name or expanded state actually changes. The name also drives its hash code and its
 * text form.
 */
using System;
using System.ComponentModel;
using Lanrilin.Framework.Logging;

// ReSharper disable once CheckNamespace

namespace Lanrilin.Magma.Playout.Core
{
 /// <summary>
 /// Class whose instances identify a group of graphicals defined in a specified layout
 /// </summary>
	public class GraphicGroup : INotifyPropertyChanged
	{
		#region Private fields

        private string name;
        /// <summary>
        /// Nullable, allowing a third, undecided state besides true and false; a new group starts
        /// expanded.
        /// </summary>
        private bool? isExpanded = true;
    


        #endregion

        #region Properties

        public string Name
        {
            get { return name; }
            set
            {
                // Assigning the same name again raises no event, since the comparison is by string
                // value.
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }
        public bool? IsExpanded
        {
            get { return isExpanded; }
            set
            {
                // With nullable comparison, null to null counts as unchanged, while null to false
                // raises the event.
                if (value != isExpanded)
                {
                    isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }
            }
        }

      
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Equals GetHashCode
        public override bool Equals(object obj)
        {
            return Object.Equals(obj, this.name);
        }
        public override int GetHashCode()
        {
            // A null name hashes to 0, matching ToString, which turns it into an empty string.
            if (this.name == null)
                return 0;
            else
                return this.name.GetHashCode();
        }
        public override string ToString()
        {
            if (this.name == null)
                return String.Empty;
            else
                return this.name;
        }
        #endregion Equals GetHashCode
	}
}
