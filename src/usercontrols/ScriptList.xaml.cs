/*
 * Lists the .txt and .lua files under the scripts folder and hands a chosen file's text to the
 * host through events. A FileSystemWatcher on the working directory rebuilds the list on every
 * event it reports, moving the update onto the UI thread. The list view filters by a substring of
 * the relative path and re-filters whenever the filter text changes. Context menu items read the
 * selected file and raise LoadEvent or LoadToNewTabEvent. The header button alternates between
 * raising UnDockEvent and DockEvent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Elysium.usercontrols
{
    /// <summary>
    /// FilePath is the path relative to the scripts folder and is shown in the list; FullFilePath
    /// is the path read from disk.
    /// </summary>
    public class ScriptListItem
    {
        public string FilePath { get; set; }
        public string FullFilePath { get; set; }
    }
    public partial class ScriptList : UserControl
    {
        public delegate void LoadDelegate(string scriptname, string text);
        #region Events
        public event EventHandler UnDockEvent;
        public event EventHandler DockEvent;
        public event EventHandler<string> LoadEvent;
        public event LoadDelegate LoadToNewTabEvent;
        #endregion
        /// <summary>
        /// Starts docked, so the first click raises UnDockEvent.
        /// </summary>
        private bool isDocked = true;
        private ObservableCollection<ScriptListItem> Items = new ObservableCollection<ScriptListItem>();

        public ScriptList()
        {
            InitializeComponent();
            InitializeDirectory("./scripts");
            listbox.ItemsSource = Items;
            ((CollectionView)CollectionViewSource.GetDefaultView(listbox.ItemsSource)).Filter = ScriptFilter;

        }

        /// <summary>
        /// Matching is a case-sensitive substring test, so an empty filter shows every script.
        /// </summary>
        private bool ScriptFilter(object item)
        {
            if (item is ScriptListItem scriptListItem)
            {
                if (scriptListItem.FilePath.Contains(this.filterbox.Text))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            } else { return true; }
        }
        private void filterbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var collectionViewSource = CollectionViewSource.GetDefaultView(listbox.ItemsSource);
            // Refresh runs ScriptFilter again over every item.
            collectionViewSource.Refresh();
        }
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void UnDock()
        {
            UnDockEvent?.Invoke(this, null);
        }
        private void Dock()
        {
            DockEvent?.Invoke(this, null);
        }

        private void LoadToEditor(string text)
        {
            LoadEvent?.Invoke(this,text);
        }
        private void LoadInNewTab(string scriptname, string text)
        {
            LoadToNewTabEvent.Invoke(scriptname, text);
        }
        private void InitializeDirectory(string path)
        {
            // Watches the whole working directory tree for writes, and for names, so that deleted
            // and renamed files are reported too. Any event it raises triggers a full rebuild of
            // the list.
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = Path.GetFullPath("./");
            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.Renamed += Watcher_Changed;
            watcher.Created += Watcher_Changed;
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Filter = "*.*";
            watcher.EnableRaisingEvents = true;
            watcher.IncludeSubdirectories = true;
            // Fills the list once at startup.
            WriteItems();
        }
        /// <summary>
        /// Watcher events arrive on worker threads, which is why WriteItems moves its collection
        /// changes onto the UI thread.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            this.WriteItems();
        }
        private void WriteItems()
        {
            // Creating the folder first keeps GetFiles from throwing when the folder does not
            // exist yet; the call does nothing if it already exists.
            Directory.CreateDirectory(Csharp.Functions.directory + "scripts");
            string[] files = Directory.GetFiles(Csharp.Functions.directory + "scripts", "*", System.IO.SearchOption.AllDirectories);
            // The rebuild runs on the UI thread, since the bound collection may only change there.
            Dispatcher.Invoke(() =>
            {
                Items.Clear();
                foreach (string file in files)
                {
                    // Only the file's own extension counts, so a.lua.bak does not pass.
                    if (Path.GetExtension(file) == ".txt" || Path.GetExtension(file) == ".lua")
                    {
                        // Removing the scripts folder prefix leaves the relative name: with the
                        // folder C:\app\scripts\, the file C:\app\scripts\x\a.lua becomes x\a.lua.
                        Items.Add(new ScriptListItem { FilePath = file.Replace(System.IO.Path.GetFullPath(Csharp.Functions.directory + "scripts\\"), ""), FullFilePath = file });
                    }
                }
            });
        }


        private void Load_Click(object sender, RoutedEventArgs e)
        {
            if (listbox.SelectedIndex == -1) { return; }
            // SelectedItem comes from the filtered view, whose indexes are not those of Items.
            var item = (ScriptListItem)listbox.SelectedItem;
            string script_text;
            // A file removed since the list was built is skipped.
            try { script_text = ReadScript(item.FullFilePath); } catch (IOException) { return; }
            LoadToEditor(script_text);
        }

        private void LoadInNewTab_Click(object sender, RoutedEventArgs e)
        {
            if (listbox.SelectedIndex == -1) { return; }
            // SelectedItem comes from the filtered view, whose indexes are not those of Items.
            var item = (ScriptListItem)listbox.SelectedItem;
            string script_text;
            // A file removed since the list was built is skipped.
            try { script_text = ReadScript(item.FullFilePath); } catch (IOException) { return; }
            LoadInNewTab(item.FilePath, script_text);
        }


        /// <summary>
        /// Opens the file read-only and decodes it as UTF-8.
        /// </summary>
        private string ReadScript(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Flips isDocked before raising the event for the new state.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (isDocked)
            {
                isDocked = false;
                UnDock();
            }
            else
            {
                isDocked = true;
                Dock();
            }
        }
    }
}
