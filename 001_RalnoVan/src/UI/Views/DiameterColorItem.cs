/*
 * Holds a name and a color for binding; only color changes notify listeners, so bound views
 * refresh on recolor.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace RalnoVan.UI.Views;

public class DiameterColorItem : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    private Color _color = Colors.Gray;
    /// <summary>
    /// Raises the event on every set, even when the value is unchanged.
    /// </summary>
    public Color Color { get => _color; set { _color = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
