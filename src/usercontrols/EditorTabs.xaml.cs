/*
 * Keeps a saved list of editor tabs and shows the selected tab's text in the ace editor control.
 * The tab list and selected index are read from application settings at construction and written
 * back on every layout pass, so adds, removes and renames are saved without their own save calls.
 * Switching tabs pushes the stored text into the editor, and each editor update pulls the text
 * back into the tab that is selected. Header clicks, the close button and the rename box work
 * through TabEditorItem flags that the header template binds to.
 */
using Elysium.Csharp;
using Elysium.Properties;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace Elysium.usercontrols
{
    /// <summary>
    /// Interaction logic for EditorTabs.xaml
    /// </summary>
    public partial class EditorTabs : UserControl
    {
        /// <summary>
        /// ReadFromProperties replaces this with the settings collection, so ItemsSource must be
        /// bound only after that call.
        /// </summary>
        ObservableCollection<TabEditorItem> _Items = new ObservableCollection<TabEditorItem>();
        private int SelectedIndex;

        public EditorTabs()
        {
            InitializeComponent();
            ReadFromProperties();
            if (_Items.Count < 1)
            {
                // The first tab starts non-closeable; checkItems only ever toggles index 0, which
                // is where this tab sits.
                _Items.Add(new TabEditorItem() { Name = "Main", Text = "Welcome to Elysium!" });
            };
            EditTabs.ItemsSource = _Items;
            ace.OnUpdate += Ace_OnUpdate;
            Loaded += EditorTabs_Loaded;
        }

        private void EditorTabs_Loaded(object sender, RoutedEventArgs e)
        {
            EditTabs.SelectedIndex = SelectedIndex;
            ace.SetText(_Items[EditTabs.SelectedIndex].Text);
        }

        private async void Ace_OnUpdate(object sender, EventArgs e)
        {
            // The tab is captured before the await, so the text is stored on the tab that was
            // selected when the update fired, even if the selection changes meanwhile.
            var selected = _Items[EditTabs.SelectedIndex];
            string text = await this.ace.GetText();
            selected.Text = UnquoteString(text);
        }

        private void addtab_Click(object sender, RoutedEventArgs e)
        {
            _Items.Add(new TabEditorItem() { Name = "new tab", isCloseable = true});
            // Selecting the new tab raises SelectionChanged, which loads its text into the editor.
            EditTabs.SelectedIndex = _Items.Count - 1;
        }

        private void removetab_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as TabEditorItem;
            _Items.Remove(item);
        }

        private void EditTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 while nothing is selected, for example right after the selected tab
            // is removed, and indexing _Items with it would throw.
            if (EditTabs.SelectedIndex == -1) { return; };
            ace.SetText(_Items[EditTabs.SelectedIndex].Text); 
        }

        /// <summary>
        /// A lone tab hides its close button, so at least one tab stays open. With two or more tabs
        /// the first one gets its button back. Other tabs are always created closeable, so only
        /// index 0 needs toggling.
        /// </summary>
        private void checkItems()
        {
            if (_Items.Count == 1) 
            {
                _Items[0].isCloseable = false;
            } else
                if (_Items.Count > 1)
            {
                _Items[0].isCloseable = true;
            }
        }


        /// <summary>
        /// Wired to the header's MouseDown, so single clicks do nothing here. On a double click
        /// every rename flag is cleared first, so at most one rename box shows. The selected tab,
        /// which the first click chose, is then flagged.
        /// </summary>
        private void EditTabs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                foreach (TabEditorItem item in _Items)
                {
                    item.isRenaming = false;
                }
                _Items[EditTabs.SelectedIndex].isRenaming = true;
            }
        }

        /// <summary>
        /// Runs on every layout pass, so settings are saved much more often than tabs change. Text
        /// typed in the editor is saved at the next pass.
        /// </summary>
        private void EditTabs_LayoutUpdated(object sender, EventArgs e)
        {
            WriteToProperties(_Items);
            checkItems();
        }

        private void ReadFromProperties()
        {
            _Items = Settings.Default.Items;
            SelectedIndex = Settings.Default.SelectedIndex;
        }

        private void WriteToProperties(ObservableCollection<TabEditorItem> items)
        {
            Settings.Default.Items = items;
            Settings.Default.SelectedIndex = EditTabs.SelectedIndex;
            Settings.Default.Save();
            Settings.Default.Reload();
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes. "abc" in quotes becomes abc, a lone quote
        /// is returned as is because its length is 1, and a string with only a leading quote keeps
        /// it.
        /// </summary>
        public string UnquoteString(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            int len = str.Length;

            if (len <= 1)
            {
                return str;
            }

            // If first and last characters are Quote, then return unquoted string
            if ((str[0] == '"') && (str[len - 1] == '"'))
            {
                str = str.Substring(1, len - 2);
            }

            return str;
        }
        private void renameinput_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox box = sender as TextBox;
            TabEditorItem dContext = box.DataContext as TabEditorItem;
            // Enter commits the typed name, and clearing the box makes the next rename start
            // empty.
            if (e.Key == Key.Return)
            {
                dContext.Name = box.Text;
                dContext.isRenaming = false;
                box.Text = "";
            }
        }

        /// <summary>
        /// Losing focus ends the rename without changing Name.
        /// </summary>
        private void renameinput_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox box = sender as TextBox;
            TabEditorItem dContext = box.DataContext as TabEditorItem;
            dContext.isRenaming = false;
            box.Text = "";
        }
        public async Task<string> GetText()
        {
            return await this.ace.GetText();
        }
        public void SetText(string text)
        {
            ace.SetText(text);
        }
        public void LoadScriptToNewTab(string scriptname, string content)
        {
            _Items.Add(new TabEditorItem() { Name = scriptname, Text = content, isCloseable = true });
            EditTabs.SelectedIndex = _Items.Count - 1;
        }
        /// <summary>
        /// Only the editor view is cleared; the tab's Text is not written here.
        /// </summary>
        public void ClearEditor()
        {
            SetText("");
        }
    }

    /// <summary>
    /// Name, isCloseable and isRenaming raise change notifications so the bound headers redraw.
    /// Text raises none, since it is read only when a tab is shown or saved.
    /// </summary>
    [Serializable]
    public class TabEditorItem : Observable
    {
        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Text { get; set; }

        private bool _isCloseable;
        public bool isCloseable
        {
            get
            {
                return _isCloseable;
            }
            set 
            {
                _isCloseable = value;
                OnPropertyChanged("isCloseable");
            }
        } 

        private bool _isRenaming;
        public bool isRenaming
        {
            get
            {
                return _isRenaming;
            }
            set
            {
                _isRenaming = value;
                OnPropertyChanged("isRenaming");
            }
        }
    }
}
