using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Views
{
    /// <summary>
    /// The WPF shell's application. Its resources hold the brushes and the style the views look up
    /// by name (the names are hidden strings, so they stand as their placeholders).
    /// </summary>
    public sealed class App : Application
    {
        public App()
        {
            AddBrush(1901871435, Colors.SeaGreen);
            AddBrush(1901871422, Colors.YellowGreen);
            AddBrush(1901878477, Colors.Goldenrod);
            AddBrush(1901872684, Colors.IndianRed);
            AddBrush(1901878455, Colors.SteelBlue);
            AddBrush(1901871394, Colors.Gray);
            Resources[StringDecoder2.ResolveString(1901858721)] = new Style(typeof(CheckBox));
        }

        private void AddBrush(int id, Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            Resources[StringDecoder2.ResolveString(id)] = brush;
        }
    }
}
