using System.Windows;

namespace Blackout.Launcher.Theme;

/// <summary>The brushes the windows look up by key; App.xaml merges it.</summary>
public partial class Palette : ResourceDictionary
{
    public Palette() => InitializeComponent();
}
