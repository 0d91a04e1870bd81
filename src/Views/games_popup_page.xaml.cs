/*
 * Manages a per-profile exclusion list of applications held in an IEntryStore. SetProfile must be
 * called first. It keeps the store, builds one checkbox per catalog app once, then syncs those
 * checkboxes and the entry list; each handler and RefreshCheckBoxes return early while no store is
 * set. Catalog checkboxes write straight to the store through ExclusionListHelper.SetExclusion.
 * The file and folder pickers add executable paths, the remove actions delete by id, and each is
 * followed by ReloadEntries so the bound list is rebuilt from the store. Entry selection is
 * tracked through AppEntry change notifications, which drive a three-state select-all box and the
 * remove-selected button.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Win32;

namespace Views
{
    public sealed partial class AppSelectionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set by SetProfile and null until then; while it is null every handler and
        /// RefreshCheckBoxes exit without touching anything.
        /// </summary>
        private IEntryStore store;
        /// <summary>
        /// Guards BuildCheckBoxes so that calling SetProfile again with another store does not
        /// append a second set of catalog checkboxes to the panel.
        /// </summary>
        private bool checkBoxesBuilt;
        /// <summary>
        /// Raised by OnSelectAllClick while it changes many entries, so UpdateSelectionState runs
        /// once at the end instead of once per changed entry.
        /// </summary>
        private bool suppressSelectionUpdate;
        /// <summary>
        /// Bound as the items source in the constructor; ReloadEntries clears and refills this same
        /// instance rather than replacing it, so the binding keeps tracking it.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<AppSelectionControl.AppEntry> entries = new System.Collections.ObjectModel.ObservableCollection<AppSelectionControl.AppEntry>();

        public AppSelectionControl()
        {
            this.InitializeComponent();
            this.appItemsControl.ItemsSource = this.entries;
        }

        internal void SetProfile(IEntryStore entryStore)
        {
            // Build must come before refresh, because RefreshCheckBoxes only updates checkboxes
            // already present in the panel.
            this.store = entryStore;
            this.BuildCheckBoxes();
            this.RefreshCheckBoxes();
        }

        /// <summary>
        /// Sets each catalog checkbox from the store, then rebuilds the entry list. Assigning
        /// IsChecked in code does not raise Click, so this sync does not write anything back to the
        /// store.
        /// </summary>
        public void RefreshCheckBoxes()
        {
            if (this.store == null)
            {
                return;
            }
            foreach (object child in this.checkBoxPanel.Children)
            {
                System.Windows.Controls.CheckBox checkBox = child as System.Windows.Controls.CheckBox;
                // Non-checkbox children of the panel are skipped; the Tag holds the AppProfile
                // attached in BuildCheckBoxes.
                if ((object)checkBox != null)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(ExclusionListHelper.ContainsExclusion(this.store, checkBox.Tag as AppProfile));
                }
            }
            this.ReloadEntries();
        }

        private void BuildCheckBoxes()
        {
            if (this.checkBoxesBuilt)
            {
                return;
            }
            this.checkBoxesBuilt = true;
            foreach (AppProfile app in ExclusionListHelper.GetAppCatalog())
            {
                // Each checkbox carries its AppProfile in Tag so the click handler and
                // RefreshCheckBoxes can map it back without a separate lookup; the label joins the
                // app name and its executable path with resolved separator strings.
                System.Windows.Controls.CheckBox checkBox = new System.Windows.Controls.CheckBox
                {
                    Style = (System.Windows.Style)this.FindResource(StringDecoder2.ResolveString(1901858721)),
                    Content = app.GetName() + StringDecoder2.ResolveString(1901982726) + app.GetExePath() + StringDecoder2.ResolveString(1901982739),
                    Tag = app
                };
                checkBox.Click += new System.Windows.RoutedEventHandler(this.OnAppCheckBoxClick);
                this.checkBoxPanel.Children.Add(checkBox);
            }
        }

        /// <summary>
        /// Rebuilds the list from the store. Handlers are detached from the old entries first so
        /// discarded entries no longer call UpdateSelectionState; new entries start unselected, so
        /// any earlier selection is dropped on every reload.
        /// </summary>
        private void ReloadEntries()
        {
            foreach (AppSelectionControl.AppEntry entry in this.entries)
            {
                entry.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnEntryPropertyChanged);
            }
            this.entries.Clear();
            foreach (ServerProfile exclusion in ExclusionListHelper.GetExclusions(this.store))
            {
                AppSelectionControl.AppEntry entry = new AppSelectionControl.AppEntry
                {
                    Id = exclusion.id,
                    Name = exclusion.name,
                    Path = exclusion.exe_path
                };
                entry.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnEntryPropertyChanged);
                this.entries.Add(entry);
            }
            // The empty-state text is shown only when the store returned no exclusions.
            this.emptyText.Visibility = this.entries.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Called after the refill so the select-all box and remove button match the new,
            // unselected list.
            this.UpdateSelectionState();
        }

        private void OnEntryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Reacts only to the property name raised by the Sel setter; both resolve the same
            // key, so other property names are ignored.
            if (args.PropertyName == StringDecoder2.ResolveString(1901858731))
            {
                this.UpdateSelectionState();
            }
        }

        /// <summary>
        /// Derives the select-all state: unchecked when nothing is selected, checked when all are,
        /// and null (indeterminate) otherwise. For example, 5 entries with 2 selected give
        /// indeterminate and show the remove-selected button, while 0 entries hide the select-all
        /// box and leave it unchecked.
        /// </summary>
        private void UpdateSelectionState()
        {
            if (this.suppressSelectionUpdate)
            {
                return;
            }
            int total = this.entries.Count;
            int selected = 0;
            foreach (AppSelectionControl.AppEntry entry in this.entries)
            {
                if (entry.Sel)
                {
                    selected++;
                }
            }
            this.selectAllCheckBox.Visibility = total > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.removeSelectedButton.Visibility = selected > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (total == 0 || selected == 0)
            {
                this.selectAllCheckBox.IsChecked = new System.Nullable<bool>(false);
                return;
            }
            if (selected == total)
            {
                this.selectAllCheckBox.IsChecked = new System.Nullable<bool>(true);
                return;
            }
            this.selectAllCheckBox.IsChecked = default(System.Nullable<bool>);
        }

        /// <summary>
        /// Writes the clicked checkbox state straight to the store, with a null state counting as
        /// false. The entry list is not reloaded here; it is refreshed only through
        /// RefreshCheckBoxes or the other actions.
        /// </summary>
        private void OnAppCheckBoxClick(object sender, System.Windows.RoutedEventArgs args)
        {
            System.Windows.Controls.CheckBox checkBox = sender as System.Windows.Controls.CheckBox;
            if ((object)checkBox == null || this.store == null)
            {
                return;
            }
            ExclusionListHelper.SetExclusion(this.store, checkBox.Tag as AppProfile, checkBox.IsChecked.GetValueOrDefault());
        }

        private void OnRemoveEntryClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            System.Windows.FrameworkElement element = sender as System.Windows.FrameworkElement;
            // The sender's Tag is expected to hold the entry id; a missing element, a non-string
            // tag or an empty string makes the click do nothing.
            string id = (object)element != null ? element.Tag as string : null;
            if (string.IsNullOrEmpty(id) || this.store == null)
            {
                return;
            }
            ExclusionListHelper.RemoveExclusionsById(this.store, new string[]
            {
                id
            });
            this.ReloadEntries();
        }

        /// <summary>
        /// Collects the ids of selected entries, skipping any with an empty id; if none qualify an
        /// info message is shown and the store is left untouched.
        /// </summary>
        private void OnRemoveSelectedClick(object sender, System.Windows.RoutedEventArgs args)
        {
            if (this.store == null)
            {
                return;
            }
            System.Collections.Generic.List<string> ids = new System.Collections.Generic.List<string>();
            foreach (AppSelectionControl.AppEntry entry in this.entries)
            {
                if (entry.Sel && !string.IsNullOrEmpty(entry.Id))
                {
                    ids.Add(entry.Id);
                }
            }
            if (ids.Count == 0)
            {
                EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901858768));
                return;
            }
            ExclusionListHelper.RemoveExclusionsById(this.store, ids);
            this.ReloadEntries();
        }

        private void OnAddFilesClick(object sender, System.Windows.RoutedEventArgs args)
        {
            if (this.store == null)
            {
                return;
            }
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = StringDecoder2.ResolveString(1901960965),
                Filter = StringDecoder2.ResolveString(1901961060),
                Multiselect = true
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            // The picked count is compared with the count AddExecutablePaths returns, so
            // ReportSkipped can tell the user how many were not added.
            int total = dialog.FileNames.Length;
            int added = ExclusionListHelper.AddExecutablePaths(this.store, dialog.FileNames);
            this.ReloadEntries();
            this.ReportSkipped(added, total);
        }

        private void OnAddFolderClick(object sender, System.Windows.RoutedEventArgs args)
        {
            if (this.store == null)
            {
                return;
            }
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();

            dialog.Description = StringDecoder2.ResolveString(1901858685);
            dialog.ShowNewFolderButton = false;
            string[] paths;
            string folder;
            // The dialog is disposed as soon as the selected path is copied out, before any store
            // work begins.
            using (System.Windows.Forms.FolderBrowserDialog browser = dialog)
            {
                if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(browser.SelectedPath))
                {
                    return;
                }
                folder = browser.SelectedPath;
            }
            {
                bool truncated;
                // The truncated flag set here later switches to a message that reports only the
                // added count instead of the skipped count.
                paths = ExclusionListHelper.SplitPaths(folder, out truncated);
                if (paths.Length == 0)
                {
                    EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901953871));
                    return;
                }
                // More than 50 paths aborts with a message carrying the count, and nothing is
                // added to the store.
                if (paths.Length > 50)
                {
                    EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901857794) + paths.Length.ToString() + StringDecoder2.ResolveString(1901857837));
                    return;
                }
                int added = ExclusionListHelper.AddExecutablePaths(this.store, paths);
                this.ReloadEntries();
                if (truncated)
                {
                    EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901858052) + added.ToString() + StringDecoder2.ResolveString(1901858093));
                    return;
                }
                this.ReportSkipped(added, paths.Length);
            }
        }

        /// <summary>
        /// Reports how many of total were not added. With added 3 and total 5, skipped is 2 and the
        /// message includes both numbers; a single skipped file gets a one-item message instead;
        /// nothing is shown when skipped is zero or negative.
        /// </summary>
        private void ReportSkipped(int added, int total)
        {
            int skipped = total - added;
            if (skipped <= 0)
            {
                return;
            }
            if (total == 1)
            {
                EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901960298));
                return;
            }
            EventReporter.ReportInfo(StringDecoder2.ResolveString(1901858743), StringDecoder2.ResolveString(1901858052) + added.ToString() + StringDecoder2.ResolveString(1902113498) + skipped.ToString() + StringDecoder2.ResolveString(1902113509));
        }

        private void OnSelectAllClick(object sender, System.Windows.RoutedEventArgs args)
        {
            // Reads the box after the click has toggled it; a null value counts as false, so every
            // entry is then cleared.
            bool selectAll = this.selectAllCheckBox.IsChecked.GetValueOrDefault();
            this.suppressSelectionUpdate = true;
            foreach (AppSelectionControl.AppEntry entry in this.entries)
            {
                entry.Sel = selectAll;
            }
            this.suppressSelectionUpdate = false;
            this.UpdateSelectionState();
        }

        /// <summary>
        /// Row model for one exclusion. Only Sel raises PropertyChanged; Id, Name and Path are set
        /// once in ReloadEntries and do not notify bindings of later changes.
        /// </summary>
        public sealed class AppEntry : System.ComponentModel.INotifyPropertyChanged
        {
            private string id;
            private string name;
            private string path;
            private bool selected;

            public string Id
            {
                get
                {
                    return this.id;
                }
                set
                {
                    this.id = value;
                }
            }

            public string Name
            {
                get
                {
                    return this.name;
                }
                set
                {
                    this.name = value;
                }
            }

            public string Path
            {
                get
                {
                    return this.path;
                }
                set
                {
                    this.path = value;
                }
            }

            public bool Sel
            {
                get
                {
                    return this.selected;
                }
                set
                {
                    // Returning on an unchanged value keeps OnSelectAllClick from raising events
                    // for entries already in the target state.
                    if (this.selected == value)
                    {
                        return;
                    }
                    this.selected = value;
                    // Copying the handler to a local avoids a race if the last subscriber detaches
                    // between the null check and the call.
                    System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new System.ComponentModel.PropertyChangedEventArgs(StringDecoder2.ResolveString(1901858731)));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
    }
}
