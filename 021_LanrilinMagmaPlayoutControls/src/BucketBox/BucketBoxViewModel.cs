/*
 * View model that pairs a name with a Bucket of graphics and keeps call-up codes unique within it.
 * Setting Bucket moves the CollectionChanged subscription to the new collection, so each graphic
 * added later is given a code. A graphic keeps its own code if it is numeric; otherwise it gets
 * one past the last other graphic's code, or 1000 when it is the only item.
 * CheckAndGenerateCallUpCode then counts up until no other graphic holds the code, and the view
 * also calls it after a code is edited.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Serialization;
using Lanrilin.Magma.Playout.Core;
using DrWPF.Windows.Data;
using MvvmFoundation.Wpf;
using System.Windows;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    public class BucketBoxViewModel : ObservableObject
    {
        #region [ C'Tors ]

        public BucketBoxViewModel(String name, Bucket bucket)
        {
            this.Name   = name;
            this.Bucket = bucket;
        }

        #endregion []
 
        #region [ Properties ]

        public String                   Name                { get; private set; }

        public Bucket Bucket
        {
            get { return this.m_bucket; }
            set
            {
                // Unsubscribes from the old collection so its changes no longer assign codes.
                if (this.m_bucket != value)
                {
                    if (this.m_bucket != null)
                        this.m_bucket.CollectionChanged -= this.BucketCollectionChanged;
                    this.m_bucket = value;
                    this.m_bucket.CollectionChanged += this.BucketCollectionChanged;
                    this.RaisePropertyChanged("Bucket");
                }
            }
        }
       
        public ObservableDictionary<String, Boolean> RundownButtonState { get; set; }

        #endregion 

        #region [ Methods ]

        /// <summary>
        /// Counts up from startingCallUpCode while another graphic holds that code, stopping at
        /// 9999, which is returned even if it is taken. Matching uses the decimal string, so
        /// "01000" does not match 1000. Example: with 1000 and 1001 taken, a start of 1000 returns
        /// "1002".
        /// </summary>
        internal String CheckAndGenerateCallUpCode(Graphic graphic, uint startingCallUpCode)
        {
            var checkCallUpCode = startingCallUpCode;
            while (m_bucket.Any(g => g != graphic && g.CallUpCode == string.Format("{0}", checkCallUpCode)) && checkCallUpCode < 9999)
                checkCallUpCode++;

            return string.Format("{0}", checkCallUpCode);
        }

        /// <summary>
        /// Only Add actions are handled; replacements, moves and removals keep the codes they
        /// already have.
        /// </summary>
        private void BucketCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            { 
                foreach (Graphic graphic in e.NewItems)
                {
                    uint parsedCallUpCode;
                    if (!uint.TryParse(graphic.CallUpCode, out parsedCallUpCode))
                    {
                      if (m_bucket.Count > 1)
                      {
                        // Uses the last graphic other than the new one. If that graphic's code is
                        // not numeric, TryParse leaves 0, so the new code starts from 1.
                        uint.TryParse(m_bucket.Last(g => g != graphic).CallUpCode, out parsedCallUpCode);
                        parsedCallUpCode++;
                      }
                      else
                        parsedCallUpCode = 1000;// default start to 1000 because one would to get 40 grafx (1000-1040) for the first copy in a page referenced by codes 1000-1999
                    }

                    graphic.CallUpCode = CheckAndGenerateCallUpCode(graphic, parsedCallUpCode);                     
                }
            }
        }

        #endregion 

        #region [ Fields ]

        private Bucket m_bucket;

        #endregion 
    }
}
