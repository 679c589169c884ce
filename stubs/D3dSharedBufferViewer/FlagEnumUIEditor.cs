// Stands in for Utils.FlagEnumUIEditor, the property-grid editor of [Flags] enums that the viewer's settings name
// (not served). Plain stand-in: the grid edits the flags as text, as it does for any enum without an editor.
using System.Drawing.Design;

namespace Utils
{
    public class FlagEnumUIEditor : UITypeEditor
    {
    }
}
