// Stands in for the WPF UI library: maps its XAML namespace onto the stand-in controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
