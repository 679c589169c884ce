/*
 * Models one named option of a graphic with a text value and a type, raising PropertyChanged only
 * on real changes so bound views refresh. IsValid checks the name of every option and, for number
 * options, whether the text parses as a plain decimal. Clone produces a separate copy through the
 * same setters.
 */
using System;
using Lanrilin.Framework.Logging;

// ReSharper disable once CheckNamespace

namespace Lanrilin.Magma.Playout.Core
{
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// Class that models an option from a graphicals defined in a specifies layout
    /// </summary>
    public class GraphicOption : INotifyPropertyChanged, ICloneable
    {
        #region Private fields

        private string name;
        private string value;
        private GraphicOptionType type;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets name of the option
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Gets or sets value of the option
        /// </summary>
        public string Value
        {
            get 
            {
                return value; 
            }
            set
            {               
                if (this.value != value)
                {
                    this.value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }

        public GraphicOptionType Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    RaisePropertyChanged("Type");
                }
            }
        }

        public bool IsValid
        {
            get
            {
                // Every option needs a non-empty name; only the Number type adds a check on the
                // value, so other types accept any value, even null.
                bool isValid = !string.IsNullOrEmpty(this.name);
                if (isValid && this.type == GraphicOptionType.Number)
                {
                    if (string.IsNullOrWhiteSpace(this.value))
                        isValid = false;
                    else
                    {
                        double result;
                        // Invariant culture with only a leading sign and a decimal point allowed:
                        // "-3.5" passes, while "1,000", "1e3" and " 5" fail, since thousands
                        // separators, exponents and surrounding white space are not permitted.
                        isValid = double.TryParse(this.value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
                    }                        
                }
                return isValid;
            }
        }

        #endregion

        #region INotifyPropertyChanged members

        /// <summary>
        /// Event handler for property changed notifications
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        public object Clone()
        {
            // The copy takes the same name, type and value; being a new object it has no
            // PropertyChanged subscribers, so its setters raise nothing anyone hears.
            return new GraphicOption()
                   {
                       Name = this.Name,
                       Type = this.Type,
                       Value = this.Value
                   };
        }
        
    }
}
