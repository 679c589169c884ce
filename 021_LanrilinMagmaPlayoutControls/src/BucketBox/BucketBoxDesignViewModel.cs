/*
 * Supplies fixed sample data for designing a bucket box view. The constructor fills a Bucket with
 * three Graphic entries and builds a dictionary of five button-state flags. Only the third entry
 * carries a Form, which is the root element parsed from the embedded layout XML, so it is the only
 * entry with field data to show. Nothing is loaded or changed after construction.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Core;
using System.Xml.Linq;
using System.Dynamic;
using DrWPF.Windows.Data;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    public class BucketBoxDesignViewModel
    {
        public String Name { get { return "Bucket Box"; } }
        public Bucket Bucket { get; set; }
        public ObservableDictionary<String, bool> RundownButtonState { get; private set; }

        /// <summary>
        /// The layout has six fields, one each of type string, boolean, integer, float, date and
        /// list. The list field names matchSelect through listid, which must match the id of a list
        /// under lists; that list offers the items All and Only3PM.
        /// </summary>
        const String theFormXml = @"
<layout>
  <field id=""001"" type=""string"" caption=""String field"" />
  <field id=""002"" type=""boolean"" caption=""Boolean field"" default=""true"" />
  <field id=""003"" type=""integer"" caption=""Integer field"" default=""200""/>
  <field id=""004"" type=""float"" caption=""Float field""  default=""123.45""/>
  <field id=""005"" type=""date"" caption=""Date field""  default="""" format=""dd/MM/yyyy hh:mm tt""/>
  <field id=""006"" type=""list"" caption=""Drop-down field"" listid=""matchSelect"" default=""All"" />
  
  <lists>
	<list id=""matchSelect"">
		 <item id=""All""><![CDATA[All]]></item>
		 <item id=""Only3PM""><![CDATA[Only 3PM]]></item>
      </list>
	  	
  </lists>
</layout>
";
        public BucketBoxDesignViewModel()
        {
            Bucket = new Bucket();
            Graphic g;
            g = new Graphic() { Icon = "Icon-UpArrow", Name = "Lineup", Description = "ITA - GER", AvailableDestination = new List<String> {"localhost", "Test01"}, Destination = new List<String> {"Test01"}, Duration = 8000, LastModifiedTime = new DateTime(2012,06,23,16,00,00), IsComplete = true, CallUpCode="9001", Layer="L1"};
            this.Bucket.Add(g);
            g = new Graphic() { Icon = "Icon-Wrench", Name = "Stats Big", Description = "FRA - SPA", AvailableDestination = new List<String> { "localhost", "Test01" }, Destination = new List<String> {"localhost"}, Duration = 3000, LastModifiedTime = new DateTime(2012, 06, 23, 20, 45, 00), IsComplete = true, CallUpCode = "9002", Layer = "MIDDLE"};
            this.Bucket.Add(g);
            // This entry repeats the one before except for the call-up code and the Form. The XML
            // is parsed again every time an instance is constructed.
            g = new Graphic() { Icon = "Icon-Wrench", Name = "Stats Big", Description = "FRA - SPA", AvailableDestination = new List<String> { "localhost", "Test01" }, Destination = new List<String> { "localhost" }, Duration = 3000, LastModifiedTime = new DateTime(2012, 06, 23, 20, 45, 00), IsComplete = true, CallUpCode = "9003", Layer = "MIDDLE", Form=XDocument.Parse(theFormXml).Root };
            this.Bucket.Add(g);

            // Index initializers set five keys, and each one is set to true.
            this.RundownButtonState = new ObservableDictionary<string, bool>() {
                ["gfx_Icon"] = true,
                ["gfx_Preview"] = true,
                ["gfx_Name"] = true,
                ["gfx_Description"] = true,
                ["gfx_LastModified"] = true
            };
        }
    }
}
