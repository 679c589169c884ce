/*
 * Answers whether a named UI control should be shown by looking it up in an XML document held from
 * construction. The public method delegates to a static lookup over that document, and every miss
 * or bad value falls back to visible.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Lanrilin.Magma.Playout.Core
{
    public class AppConfiguration
    {
        private readonly XDocument _xDoc;
        static readonly bool VISIBILITY_DEFAULT = true;

        public AppConfiguration(XDocument xdocument)
        {
            _xDoc = xdocument ?? throw new ArgumentNullException("xdocument in AppConfigurtion class");
        }

        public bool ReadControlVisibity(string controlname) 
        {
            return ReadControlVisibility(_xDoc, controlname);
        }

        static bool ReadControlVisibility(XDocument xdoc, string controlname) 
        {
            if (string.IsNullOrEmpty(controlname)) 
            {
                return VISIBILITY_DEFAULT;
            }

            // Only the first item, under any root-level menu element, whose key attribute equals
            // the name counts; later duplicates are ignored.
            var controlElement = xdoc.Root.Elements("menu").Elements("item")
                .FirstOrDefault(item => (string)item.Attribute("key") == controlname);

            if (controlElement == null) 
            {
                return VISIBILITY_DEFAULT;
            }

            var visibility = controlElement.Attribute("visible");

            if (controlElement == null || visibility == null || string.IsNullOrEmpty(visibility.Value))
            {
                return VISIBILITY_DEFAULT;
            }

            var result = false;
            // bool.TryParse accepts true or false in any case, so visible="False" gives false
            // while visible="no" gives the default true.
            if (!bool.TryParse(visibility.Value, out result)) 
            {
                return VISIBILITY_DEFAULT;
            }

            return result;
        }

    }
}
