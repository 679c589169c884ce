// Stands in for AvalonDock's XmlLayoutSerializer (Xceed.Wpf.AvalonDock.Layout.Serialization; not served by the
// NuGet registry): writes the docking manager's layout as XML and reads it back as a new layout. On reading, each
// content is offered to LayoutSerializationCallback together with the content that stood under the same ContentId
// before; that content moves to the new layout unless the callback gives another.
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : EventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model, object previousContent)
        {
            Model = model;
            Content = previousContent;
        }

        public LayoutContent Model { get; private set; }
        public object Content { get; set; }
    }

    public class XmlLayoutSerializer
    {
        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            _manager = manager;
        }

        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(TextWriter writer)
        {
            Write(_manager.Layout).Save(writer);
        }

        public void Deserialize(TextReader reader)
        {
            var previous = _manager.Layout?.Descendents().OfType<LayoutContent>().ToList();
            var layout = (LayoutRoot)Read(XElement.Load(reader));

            foreach (var content in layout.Descendents().OfType<LayoutContent>().ToList())
            {
                var args = new LayoutSerializationCallbackEventArgs(content, previous?.FirstOrDefault(p => p.ContentId == content.ContentId)?.Content);
                LayoutSerializationCallback?.Invoke(this, args);
                if (args.Content != null)
                    content.Content = args.Content;
            }

            _manager.Layout = layout;
        }

        private static XElement Write(LayoutElement element)
        {
            var xElement = new XElement(element.GetType().Name, element.Elements.Select(Write));
            switch (element)
            {
                case LayoutPanel panel:
                    xElement.SetAttributeValue("Orientation", panel.Orientation);
                    break;
                case LayoutAnchorablePane pane:
                    xElement.SetAttributeValue("SelectedContentIndex", pane.SelectedContentIndex);
                    break;
                case LayoutAnchorable anchorable:
                    xElement.SetAttributeValue("ContentId", anchorable.ContentId);
                    xElement.SetAttributeValue("Title", anchorable.Title);
                    xElement.SetAttributeValue("CanAutoHide", anchorable.CanAutoHide);
                    xElement.SetAttributeValue("IsVisible", anchorable.IsVisible);
                    break;
            }
            return xElement;
        }

        private static LayoutElement Read(XElement xElement)
        {
            var children = xElement.Elements().Select(Read).ToList();
            switch (xElement.Name.LocalName)
            {
                case "LayoutRoot":
                    return new LayoutRoot { RootPanel = children.OfType<LayoutPanel>().FirstOrDefault() };
                case "LayoutPanel":
                    var panel = new LayoutPanel { Orientation = (Orientation)Enum.Parse(typeof(Orientation), (string)xElement.Attribute("Orientation")) };
                    children.ForEach(panel.Children.Add);
                    return panel;
                case "LayoutAnchorablePane":
                    var pane = new LayoutAnchorablePane();
                    children.OfType<LayoutAnchorable>().ToList().ForEach(pane.Children.Add);
                    pane.SelectedContentIndex = (int)xElement.Attribute("SelectedContentIndex");
                    return pane;
                case "LayoutAnchorable":
                    return new LayoutAnchorable
                    {
                        ContentId = (string)xElement.Attribute("ContentId"),
                        Title = (string)xElement.Attribute("Title"),
                        CanAutoHide = (bool)xElement.Attribute("CanAutoHide"),
                        IsVisible = (bool)xElement.Attribute("IsVisible")
                    };
                default:
                    throw new InvalidDataException("Unknown layout element " + xElement.Name);
            }
        }
    }
}
