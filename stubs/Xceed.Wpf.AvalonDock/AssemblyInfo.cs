// Stands in for the XAML namespace of AvalonDock (the docking library of the Xceed Extended WPF Toolkit; not
// served by the NuGet registry): XAML that names http://schemas.xceed.com/wpf/xaml/avalondock finds the
// stand-in's docking manager and layout classes.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]
