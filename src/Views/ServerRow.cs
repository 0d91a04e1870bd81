using System.Windows;
using System.Windows.Media;

namespace Views
{
    /// <summary>
    /// Holds the display state of one server list row for WPF binding, next to the ServerEntry2 and
    /// RankedRowViewModel it belongs to. The flag, badge, visibility and name properties are plain
    /// pass-throughs that raise no change notification, so they must be set before the row is bound
    /// or the view will not refresh. The ping, load, star and selection properties call
    /// OnPropertyChanged from ObservableBase only when the value actually changes.
    /// </summary>
    public sealed class ServerRow : ObservableBase
    {
        /// <summary>
        /// These are public fields, not properties, so WPF binding paths cannot reach them.
        /// </summary>
        public ServerEntry2 Group;

        public RankedRowViewModel Details;

        private ImageSource flag;
        private string flagBadge;
        private Visibility flagAreaVisibility;
        private Visibility flagBadgeVisibility;
        private string name;
        /// <summary>
        /// Ping and star start from fixed texts and the load text from empty, so a new row can
        /// render before any value is assigned.
        /// </summary>
        private string pingText = StringDecoder2.ResolveString(1901872661);
        private Brush pingBrush;
        private string loadText = string.Empty;
        private Brush loadBrush;
        private Brush loadFill = Brushes.Transparent;
        private Brush starBrush;
        private string starGlyph = StringDecoder2.ResolveString(1902116295);
        private bool isSelected;

        public ImageSource Flag { get => this.flag; set => this.flag = value; }
        public string FlagBadge { get => this.flagBadge; set => this.flagBadge = value; }
        public Visibility FlagAreaVisibility { get => this.flagAreaVisibility; set => this.flagAreaVisibility = value; }
        public Visibility FlagBadgeVisibility { get => this.flagBadgeVisibility; set => this.flagBadgeVisibility = value; }
        public string Name { get => this.name; set => this.name = value; }

        public string PingText
        {
            get => this.pingText;
            // String != compares content, so assigning an equal string raises no notification.
            set { if (this.pingText != value) { this.pingText = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116318)); } }
        }

        public Brush PingBrush
        {
            get => this.pingBrush;
            // Brush has no == overload, so this is a reference comparison: a new brush of the same
            // colour still raises a notification.
            set { if (this.pingBrush != value) { this.pingBrush = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116335)); } }
        }

        public string LoadText
        {
            get => this.loadText;
            set { if (this.loadText != value) { this.loadText = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116351)); } }
        }

        public Brush LoadBrush
        {
            get => this.loadBrush;
            set { if (this.loadBrush != value) { this.loadBrush = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116104)); } }
        }

        public Brush LoadFill
        {
            get => this.loadFill;
            set { if (this.loadFill != value) { this.loadFill = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116120)); } }
        }

        public string StarGlyph
        {
            get => this.starGlyph;
            set { if (this.starGlyph != value) { this.starGlyph = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116137)); } }
        }

        public Brush StarBrush
        {
            get => this.starBrush;
            set { if (this.starBrush != value) { this.starBrush = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116153)); } }
        }

        public bool IsSelected
        {
            get => this.isSelected;
            // Raises a notification only on an actual toggle, so setting the same value again
            // costs nothing.
            set { if (this.isSelected != value) { this.isSelected = value; OnPropertyChanged(StringDecoder2.ResolveString(1902116169)); } }
        }
    }
}
