/*
 * Hosts a tab strip over a browser-hosted code editor page, keeping one editor model per tab
 * inside the page. Tab items come from settings, and every change to the list or to an item writes
 * them back. Selecting a tab runs script that creates that tab's model on first use, seeded from
 * its saved content, and switches the editor to it. The model then posts its id and text back on
 * each edit, and that text is stored as that tab's content. IsLoaded and EditorLoaded report
 * when navigation to the page has completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace Elysium.usercontrols
{
    /// <summary>
    /// Interaction logic for RiceEditor.xaml
    /// </summary>
    public partial class RiceEditor : UserControl
    {
        /// <summary>
        /// BindingList relays PropertyChanged from its items as ListChanged events, so content
        /// edits reach the settings save as well as adds and removes.
        /// </summary>
        public BindingList<RiceEditorItem> Items { get; set; }

        public static readonly DependencyProperty IsLoadedProperty = DependencyProperty.Register(nameof(IsLoaded), typeof(bool), typeof(RiceEditor), new PropertyMetadata(false));

        /// <summary>
        /// The last valid selection, used to choose a nearby tab after the selected one is removed.
        /// </summary>
        private int _previousSelectedTab = 0;

        public bool IsLoaded
        {
            get => (bool)GetValue(IsLoadedProperty);
            set => SetValue(IsLoadedProperty, value);
        }

        public event RoutedEventHandler EditorLoaded;

        public RiceEditor()
        {
            InitializeComponent();
            DataContext = this;
            _initialize();
        }

        public async Task<string> GetText()
        {
            string text;
            // ExecuteScriptAsync returns the script's result as JSON, so a string arrives quoted
            // and escaped, and deserializing it yields the raw text. With no tab selected, "" is
            // returned without calling the page.
            if (TabList.SelectedIndex >= 0) text = JsonConvert.DeserializeObject<string>(await Editor.CoreWebView2.ExecuteScriptAsync("getText()"));
            else
            {
                text = "";
            }
            return text;
        }

        public async Task SetText(string str)
        {
            // Serializing the text produces a JavaScript string literal, so quotes, backslashes
            // and newlines pass through intact; for example a"b becomes "a\"b".
            if (TabList.SelectedIndex >= 0) await Editor.CoreWebView2.ExecuteScriptAsync($"setText({JsonConvert.SerializeObject(str)})");
        }

        public async Task ClearText()
        {
            if (TabList.SelectedIndex >= 0) await Editor.CoreWebView2.ExecuteScriptAsync("setText(\"\")");
        }

        private async void _initialize()
        {
            // Items is assigned before the first await, so it is set by the time the constructor
            // returns.
            Items = new BindingList<RiceEditorItem>(Elysium.Properties.Settings.Default.RiceTabItems);
            Items.ListChanged += Items_OnListChanged;

            // CoreWebView2 is only usable after this completes, so the handlers and navigation
            // come after it.
            await Editor.EnsureCoreWebView2Async();
            Editor.CoreWebView2.DOMContentLoaded += Editor_DOMContentLoaded;
            Editor.CoreWebView2.NavigationCompleted += Editor_OnNavigationCompleted;
            Editor.CoreWebView2.WebMessageReceived += Editor_WebMessageReceived;
            Editor.CoreWebView2.Settings.AreDevToolsEnabled = false;

            Editor.CoreWebView2.Navigate("file:///" + Csharp.Functions.directory + "/bin/Monaco/index.html");
        }

        private void Editor_OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Selecting the first tab raises SelectionChanged, which creates and shows its model
            // now that the page is loaded.
            if (Items.Count > 0)
                TabList.SelectedIndex = 0;

            IsLoaded = true;
            EditorLoaded?.Invoke(this, new RoutedEventArgs());
        }

        private void Items_OnListChanged(object sender, ListChangedEventArgs e)
        {
            Properties.Settings.Default.RiceTabItems = Items.ToList();
            Properties.Settings.Default.Save();
        }

        private void Editor_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages come from the change hook installed when a tab is selected, as [id, text].
            // The text is stored on the tab with that id, which may no longer be the selected one.
            var message = JsonConvert.DeserializeObject<string[]>(e.WebMessageAsJson);
            var item = Items.FirstOrDefault(t => t.id == message[0]);
            if (item != null) item.Content = message[1];
        }

        private void TabList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removing the last tab adds a fresh one here, so at least one tab always exists.
            if (Items.Count == 0) Items.Add(new RiceEditorItem());
            // After the selected tab is removed the index is -1. The previous index is reused when
            // still in range, otherwise the last tab is chosen. Example: previous 3 with 3 tabs
            // left gives 3 + 1 <= 3, which is false, so index 2 is selected. Setting the index
            // re-enters this handler before the rest of this call runs.
            if (TabList.SelectedIndex < 0)
            {
                if (_previousSelectedTab + 1 <= Items.Count)
                    TabList.SelectedIndex = _previousSelectedTab;
                else
                    TabList.SelectedIndex = Items.Count - 1;
            }
            _previousSelectedTab = TabList.SelectedIndex;

            var item = Items[TabList.SelectedIndex];

            // The id and content are JSON-encoded so they are inserted as JavaScript string
            // literals.
            var jsonId = JsonConvert.SerializeObject(item.id);
            var jsonContent = JsonConvert.SerializeObject(item.Content);

            // A model is created only once per id, so Content seeds it only on the tab's first
            // selection. After that the page's model holds the text, and its change hook keeps
            // Content in step.
            string script = $@"
                if (!models[{jsonId}]) {{
                    models[{jsonId}] = monaco.editor.createModel({jsonContent}, ""lua"")
                    models[{jsonId}].onDidChangeContent(() => chrome.webview.postMessage([{jsonId}, models[{jsonId}].getValue()]))
                }}
                
                editor.setModel(models[{jsonId}])
            ";
            // Not awaited, so the model switch finishes in the page after this handler returns.
            Editor.CoreWebView2.ExecuteScriptAsync(script);
        }

        private void Editor_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            // Installs a page handler that passes each message posted by the host to setText.
            Editor.CoreWebView2.ExecuteScriptAsync(@"
                window.onload = function() {
                    chrome.webview.addEventListener('message', (e) => setText(e.data));
                }
            ");
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            var editorItem = new RiceEditorItem();
            Items.Add(editorItem);

            // Selecting the new item creates its model, seeded with DefaultTabContent.
            TabList.SelectedItem = editorItem;
        }

        private void TabList_OnMouseMove(object sender, MouseEventArgs e)
        {
            TabList.ReleaseMouseCapture();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // If the removed tab was selected, SelectionChanged picks its replacement.
            Items.Remove((RiceEditorItem)((Button)sender).DataContext);
        }

        /// <summary>
        /// The menu's PlacementTarget is the item template's DockPanel, whose name scope holds the
        /// Editable block.
        /// </summary>
        private void RenameItem_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = (MenuItem)sender;
            var parent = (ContextMenu)menu.Parent;
            var target = (DockPanel)parent.PlacementTarget;

            var editableBlock = (EditableTextBlock)target.FindName("Editable");
            editableBlock?.Focus();
            editableBlock?.Edit();
        }

        private void DuplicateItem_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = (MenuItem)sender;
            var context = (RiceEditorItem)menu.DataContext;

            // The copy gets a new id, so the page creates a separate model for it from the copied
            // content.
            Items.Add(new RiceEditorItem()
            {
                Name = context.Name,
                Content = context.Content,
            });
        }

        private void ExecuteItem_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = (MenuItem)sender;
            var item = (RiceEditorItem)menu.DataContext;
            var content = item.Content;
        }

        private void AutoExecuteItem_OnClick(object sender, RoutedEventArgs e)
        {
        }

        private void RemoveAllBut_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = (MenuItem)sender;
            var context = (RiceEditorItem)menu.DataContext;

            // Iterates over a snapshot, because removing from Items while enumerating it would
            // throw.
            Items.ToList().ForEach(t =>
            {
                if (t == context) return;
                Items.Remove(t);
            });
        }

        private void Scroll_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel step scrolls the tab strip sideways by Delta, typically 120 per notch,
            // with positive values moving right. Setting Handled stops the wheel event from going
            // further.
            Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset + e.Delta);
            e.Handled = true;
        }
    }

    [Serializable]
    public class RiceEditorItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The event's backing field is excluded from serialization, so subscribers are not stored
        /// with the item.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private string _name = "Untitled";
        /// <summary>
        /// Each new tab starts with the configured default content.
        /// </summary>
        private string _content = Elysium.Properties.Settings.Default.DefaultTabContent;
        /// <summary>
        /// A new GUID for each instance keys this tab's model in the page.
        /// </summary>
        public readonly string id = Guid.NewGuid().ToString("D");

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged();
            }
        }

        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                OnPropertyChanged();
            }
        }

        void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
