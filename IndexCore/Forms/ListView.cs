/*
 * Mirrors a list view for a client-side view. Each item holds its own selection flag, and every
 * index or selected-item view is computed from those flags when read. Items.Add, Items.Clear,
 * SelectedIndices.Clear and an item's Selected setter all call changed(). That sends all rows and
 * the selected indices in one message, or, between BeginUpdate and EndUpdate, marks them pending
 * until the outermost EndUpdate. Selections arriving from the client overwrite the flags directly
 * and are not sent back.
 */
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace System.Windows.Forms
{
    /// <summary>
    /// A list of rows with columns. An item is selected through its Selected flag; the value from
    /// the client is the selected indices, comma-separated. A change to the items or the selection
    /// sends the items and selection (updateListViewItems), once per BeginUpdate/EndUpdate.
    /// </summary>
    public class ListView : Control
    {
        private readonly List<ListViewItem> _items = new List<ListViewItem>();
        /// <summary>
        /// Nesting depth of BeginUpdate calls; changes are sent only while it is zero.
        /// </summary>
        private int _updating;
        /// <summary>
        /// Set by changed() when a change arrives during an update, so that the closing EndUpdate
        /// knows a send is owed.
        /// </summary>
        private bool _changed;

        public ListView()
        {
            Items = new ListViewItemCollection(this);
            SelectedIndices = new SelectedIndexCollection(this);
            SelectedItems = new SelectedListViewItemCollection(this);
        }

        public ColumnHeaderCollection Columns { get; } = new ColumnHeaderCollection();
        public ListViewItemCollection Items { get; }
        public SelectedIndexCollection SelectedIndices { get; }
        public SelectedListViewItemCollection SelectedItems { get; }

        [JsonProperty]
        public bool MultiSelect { get; set; } = true;

        public bool FullRowSelect { get; set; }
        public bool HideSelection { get; set; } = true;
        public bool UseCompatibleStateImageBehavior { get; set; }

        [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
        public View View { get; set; }

        public event ListViewItemSelectionChangedEventHandler? ItemSelectionChanged;

        /// <summary>
        /// Only the column texts go to the client; Width is not part of this property.
        /// </summary>
        [JsonProperty("Columns")]
        internal string[] columnTexts => Columns.headers.Select(c => c.Text).ToArray();

        /// <summary>
        /// Each row as the texts of its columns.
        /// </summary>
        [JsonProperty("Items")]
        internal string[][] itemTexts => _items.Select(i => i.SubItems.texts()).ToArray();

        /// <summary>
        /// Rebuilt from the items' flags on every read, so it cannot go stale. SelectedIndices and
        /// SelectedItems recompute the whole list for each Count or indexer access.
        /// </summary>
        [JsonProperty("SelectedIndices")]
        internal List<int> selectedIndices => Enumerable.Range(0, _items.Count).Where(i => _items[i].selected).ToList();

        private List<ListViewItem> selectedItems => _items.Where(i => i.selected).ToList();

        public void BeginUpdate()
        {
            _updating++;
        }

        public void EndUpdate()
        {
            // Example: BeginUpdate, BeginUpdate, Items.Add, EndUpdate leaves the depth at 1 and
            // sends nothing. The second EndUpdate brings it to 0 and, with _changed set, sends
            // once.
            if (--_updating == 0 && _changed)
            {
                changed();
            }
        }

        internal void changed()
        {
            // Inside an update this only records a pending change. Outside one it clears the flag
            // and sends; nothing is sent when view is null.
            _changed = _updating > 0;
            if (!_changed)
            {
                view?.updateListViewItems(Id, new { Items = itemTexts, SelectedIndices = selectedIndices });
            }
        }

        protected override void storeClientValue(string value)
        {
            // Example: "0,2" over four items selects items 0 and 2 and clears 1 and 3. An empty
            // value clears every item, and indices past the end match no item.
            HashSet<int> selected = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
            for (int i = 0; i < _items.Count; i++)
            {
                // Writes the field rather than Selected, so no changed() call echoes the client's
                // own selection back to it.
                _items[i].selected = selected.Contains(i);
            }
        }

        protected override void onChange()
        {
            ItemSelectionChanged?.Invoke(this, new ListViewItemSelectionChangedEventArgs());
        }

        public class ColumnHeaderCollection
        {
            internal readonly List<ColumnHeader> headers = new List<ColumnHeader>();

            public void AddRange(ColumnHeader[] values)
            {
                headers.AddRange(values);
            }
        }

        public class ListViewItemCollection : IEnumerable<ListViewItem>
        {
            private readonly ListView _owner;

            internal ListViewItemCollection(ListView owner)
            {
                _owner = owner;
            }

            public int Count => _owner._items.Count;

            public ListViewItem this[int index] => _owner._items[index];

            public void Add(ListViewItem item)
            {
                // Linking the item to this list lets its Selected setter notify the list.
                item.listView = _owner;
                _owner._items.Add(item);
                _owner.changed();
            }

            public void Clear()
            {
                _owner._items.Clear();
                _owner.changed();
            }

            public IEnumerator<ListViewItem> GetEnumerator() => _owner._items.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class SelectedIndexCollection
        {
            private readonly ListView _owner;

            internal SelectedIndexCollection(ListView owner)
            {
                _owner = owner;
            }

            public int Count => _owner.selectedIndices.Count;

            public int this[int index] => _owner.selectedIndices[index];

            public void Clear()
            {
                // Clears the flags directly, so one message is sent rather than one per deselected
                // item.
                _owner._items.ForEach(i => i.selected = false);
                _owner.changed();
            }
        }

        public class SelectedListViewItemCollection : IEnumerable<ListViewItem>
        {
            private readonly ListView _owner;

            internal SelectedListViewItemCollection(ListView owner)
            {
                _owner = owner;
            }

            public int Count => _owner.selectedItems.Count;

            public ListViewItem this[int index] => _owner.selectedItems[index];

            public IEnumerator<ListViewItem> GetEnumerator() => _owner.selectedItems.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class ColumnHeader
    {
        public string Text { get; set; } = "";
        public int Width { get; set; }
    }

    /// <summary>
    /// A row of a ListView: the text of each column.
    /// </summary>
    public class ListViewItem
    {
        internal ListView? listView;
        internal bool selected;

        public ListViewItem(params string[] items)
        {
            SubItems = new ListViewSubItemCollection(items);
        }

        public ListViewSubItemCollection SubItems { get; }

        public bool Selected
        {
            get => selected;
            set
            {
                // Only a real change notifies, so assigning the current value sends nothing.
                if (selected != value)
                {
                    selected = value;
                    listView?.changed();
                }
            }
        }

        public class ListViewSubItem
        {
            public string Text { get; set; } = "";
        }

        public class ListViewSubItemCollection
        {
            private readonly List<ListViewSubItem> _subItems;

            internal ListViewSubItemCollection(string[] texts)
            {
                // Each constructor argument becomes one column's subitem, in order; new
                // ListViewItem("a", "b") has two.
                _subItems = texts.Select(t => new ListViewSubItem { Text = t }).ToList();
            }

            public ListViewSubItem this[int index] => _subItems[index];

            internal string[] texts() => _subItems.Select(s => s.Text).ToArray();
        }
    }
}
