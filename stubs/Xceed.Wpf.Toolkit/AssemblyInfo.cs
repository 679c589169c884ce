// Stands in for the XAML namespace of the Xceed Extended WPF Toolkit (not served by the NuGet registry): XAML that
// names http://schemas.xceed.com/wpf/xaml/toolkit finds the stand-in's controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
