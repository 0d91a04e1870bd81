/*
 * Runs the system checks in a WPF window and lists each result as a coloured row with running
 * counts. StartChecks resets the list and counters and launches RunChecks on a thread-pool task.
 * Each result reported to OnCheckResult is queued to AddEntry on the Dispatcher, and RunChecks
 * queues FinishChecks once RunAllChecks returns or throws. The entries, the counters and isRunning
 * are touched only from UI handlers and Dispatcher callbacks, so they need no locking. Checks
 * start when the window loads and again from the check button.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Views
{
    public sealed partial class LogWindow : Window
    {
        /// <summary>
        /// The static frozen brushes are shared by every window and every row; freezing makes them
        /// immutable and usable from any thread.
        /// </summary>
        private static readonly Brush infoBrush = CreateFrozenBrush(StringDecoder2.ResolveString(1901855038));
        private static readonly Brush warningBrush = CreateFrozenBrush(StringDecoder2.ResolveString(1901855048));
        private static readonly Brush errorBrush = CreateFrozenBrush(StringDecoder2.ResolveString(1901855066));

        // Bound to the log list.
        private readonly ObservableCollection<LogEntry> entries = new ObservableCollection<LogEntry>();

        private int infoCount, warningCount, errorCount; // info / warning / error counters
        private bool isRunning; // true while a check is in flight

        public LogWindow()
        {
            InitializeComponent();
            logList.ItemsSource = entries;
            closeButton.Click += new RoutedEventHandler(OnCloseClick);
            cancelButton.Click += new RoutedEventHandler(OnCancelClick);
            checkButton.Click += new RoutedEventHandler(OnCheckClick);
            copyButton.Click += (sender, args) => CopyToClipboard();
            secondaryButton.Click += (sender, args) => { };
            rootGrid.MouseLeftButtonDown += new MouseButtonEventHandler(OnRootMouseDown);

            Loaded += new RoutedEventHandler(OnLoaded);
        }

        /// <summary>
        /// One rendered log row: a level badge with its colour, a title and a detail line.
        /// </summary>
        private sealed class LogEntry
        {
            public string Title { get; set; }
            public string Message { get; set; }
            public string Badge { get; set; }
            public Brush Color { get; set; }
        }

        private static Brush CreateFrozenBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The isRunning guard and the disabled check button together keep a second run from
        /// starting while one is in flight; both are reset only in FinishChecks.
        /// </summary>
        private void StartChecks()
        {
            if (isRunning)
            {
                return;
            }

            isRunning = true;
            entries.Clear();
            infoCount = warningCount = errorCount = 0;
            statusText.Text = StringDecoder2.ResolveString(1901855060);
            checkButton.IsEnabled = false;

            // The checks run off the UI thread so the window stays responsive, which is why
            // results come back through the Dispatcher.
            Task.Run(new Action(RunChecks));
        }

        /// <summary>
        /// Turns a check result into a display row. Info and Warning get their own brush, badge and
        /// counter, and every other level counts as an error. Runs on the UI thread because it
        /// changes the bound collection.
        /// </summary>
        private void AddEntry(global::LogEntry e)
        {
            if (e == null)
            {
                return;
            }

            Brush brush;
            string badge;
            switch (e.source)
            {
                case CheckLevel.Info:
                    brush = infoBrush;
                    badge = StringDecoder2.ResolveString(1901856389);
                    infoCount++;
                    break;
                case CheckLevel.Warning:
                    brush = warningBrush;
                    badge = StringDecoder2.ResolveString(1901856400);
                    warningCount++;
                    break;
                default:
                    brush = errorBrush;
                    badge = StringDecoder2.ResolveString(1901856441);
                    errorCount++;
                    break;
            }

            entries.Add(new LogEntry
            {
                Title = e.message,
                Message = e.details,
                Badge = badge,
                Color = brush
            });
        }

        private void FinishChecks()
        {
            isRunning = false;
            checkButton.IsEnabled = true;
            // With errors, the verdict includes the error count; otherwise it is a fixed message.
            // The summary line lists all three counters before the verdict.
            string verdict = errorCount > 0 ? StringDecoder2.ResolveString(1901856301) + errorCount.ToString() + StringDecoder2.ResolveString(1901856360) : StringDecoder2.ResolveString(1901856436);
            statusText.Text = StringDecoder2.ResolveString(1901856667) + infoCount.ToString() + StringDecoder2.ResolveString(1901856662) + warningCount.ToString() + StringDecoder2.ResolveString(1901856697) + errorCount.ToString() + StringDecoder2.ResolveString(1901856730) + verdict;
        }

        private void CopyToClipboard()
        {
            // The report is a header, the three counts, a 44-dash rule and one line per row in
            // list order.
            StringBuilder builder = new StringBuilder(StringDecoder2.ResolveString(1901856739));
            builder.AppendLine();
            builder.AppendLine(infoCount.ToString() + StringDecoder2.ResolveString(1901856662) + warningCount.ToString() + StringDecoder2.ResolveString(1901856697) + errorCount.ToString() + StringDecoder2.ResolveString(1901856554));
            builder.AppendLine(new string('-', 44));
            foreach (var item in entries)
            {
                builder.AppendLine(StringDecoder2.ResolveString(1901978197) + item.Badge + StringDecoder2.ResolveString(1901978507) + item.Title + StringDecoder2.ResolveString(1901983872) + item.Message);
            }

            // Clipboard.SetText can throw when another process holds the clipboard. The failure is
            // swallowed, and the status text then stays unchanged.
            try
            {
                Clipboard.SetText(builder.ToString());
                statusText.Text = StringDecoder2.ResolveString(1901856571);
            }
            catch
            {
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnCheckClick(object sender, RoutedEventArgs e)
        {
            StartChecks();
        }

        private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check and the
            // swallowed exception. A press anywhere on the root grid drags the window.
            try
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch
            {
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartChecks();
        }

        private void RunChecks()
        {
            try
            {
                // Any exception from the checks is swallowed, so FinishChecks is still queued and
                // the window does not stay stuck in the running state.
                SystemChecks.RunAllChecks(new Action<global::LogEntry>(OnCheckResult));
            }
            catch
            {
            }

            // Dispatcher operations of equal priority run in order, so results posted before this
            // point are added before FinishChecks computes the summary.
            Dispatcher.BeginInvoke(new Action(FinishChecks));
        }

        private void OnCheckResult(global::LogEntry e)
        {
            // BeginInvoke queues the row for the UI thread without blocking the checks that are
            // still running.
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                AddEntry(e);
            }));
        }
    }
}
