using System.ComponentModel;
using System.Drawing;
using ESSInterfaces;
using Newtonsoft.Json;

namespace System.Windows.Forms
{
    public class Label : Control
    {
        public Image? Image { get; set; }

        /// <summary>
        /// The image's PNG data (base64 in JSON).
        /// </summary>
        [JsonProperty("Image", NullValueHandling = NullValueHandling.Ignore)]
        internal byte[]? imagePng => Image?.Png;

        public ContentAlignment TextAlign { get; set; }
        public BorderStyle BorderStyle { get; set; }
        public bool UseMnemonic { get; set; } = true;
    }

    /// <summary>
    /// A label with a link: the whole text, or LinkArea when its length is not 0.
    /// </summary>
    public class LinkLabel : Label
    {
        [JsonProperty]
        public LinkArea LinkArea { get; set; }

        public LinkBehavior LinkBehavior { get; set; }

        public event LinkLabelLinkClickedEventHandler? LinkClicked;

        protected override void raise(string eventType)
        {
            if (eventType == "linkclick")
            {
                LinkClicked?.Invoke(this, new LinkLabelLinkClickedEventArgs());
            }
            else
            {
                base.raise(eventType);
            }
        }
    }

    public class PictureBox : Control, ISupportInitialize
    {
        public Image? Image { get; set; }

        [JsonProperty("Image", NullValueHandling = NullValueHandling.Ignore)]
        internal byte[]? imagePng => Image?.Png;

        public PictureBoxSizeMode SizeMode { get; set; }

        // Designer code brackets its settings with these; there is nothing to defer.
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public class GroupBox : Control
    {
    }

    public class Panel : Control
    {
    }

    /// <summary>
    /// Its Text is its Value as a decimal string, so a new value reaches the client through
    /// updateText.
    /// </summary>
    public class ProgressBar : Control
    {
        private int _value;

        [JsonProperty]
        public int Minimum { get; set; }

        [JsonProperty]
        public int Maximum { get; set; } = 100;

        [JsonProperty]
        public int Value
        {
            get => _value;
            set
            {
                _value = value;
                Text = value.ToString();
            }
        }
    }

    public class TextBox : Control
    {
        private bool _readOnly;
        private int _selectionStart;
        private int _selectionLength;

        [JsonProperty]
        public bool ReadOnly
        {
            get => _readOnly;
            set => change(ref _readOnly, value, v => v.updateReadOnly(Id, value));
        }

        [JsonProperty]
        public bool Multiline { get; set; }

        public bool AcceptsReturn { get; set; }
        public bool WordWrap { get; set; } = true;
        public ScrollBars ScrollBars { get; set; }

        /// <summary>
        /// The lines of Text, split at CR LF, LF or CR; text that ends with a line break ends with
        /// an empty line, as in WinForms.
        /// </summary>
        public string[] Lines
        {
            get => Text.Split(lineBreaks, StringSplitOptions.None);
            set => Text = string.Join("\r\n", value);
        }

        private static readonly string[] lineBreaks = { "\r\n", "\n", "\r" };

        /// <summary>
        /// A multi-line box holds its text with CR LF line breaks, as in WinForms, whatever breaks
        /// the client sends.
        /// </summary>
        protected override void storeClientValue(string value)
        {
            _sentValue = value;
            base.storeClientValue(Multiline ? crlf(value) : value);
        }

        private string _sentValue = "";

        private static string crlf(string text) => string.Join("\r\n", text.Split(lineBreaks, StringSplitOptions.None));

        /// <summary>
        /// A position the client sent with this box's value counts in the text as sent; in a
        /// multi-line box it moves by the line breaks made CR LF before it.
        /// </summary>
        private int storedPosition(int position) =>
            Multiline && clientValueSent ? crlf(_sentValue.Substring(0, Math.Min(position, _sentValue.Length))).Length : position;

        public int SelectionStart
        {
            get => _selectionStart;
            set => Select(value, _selectionLength);
        }

        /// <summary>
        /// Replacing the selected text leaves the caret after the new text.
        /// </summary>
        public string SelectedText
        {
            get => Text.Substring(clampedStart, clampedLength);
            set
            {
                int start = clampedStart;
                Text = Text.Remove(start, clampedLength).Insert(start, value);
                Select(start + value.Length, 0);
            }
        }

        private int clampedStart => Math.Min(_selectionStart, Text.Length);

        private int clampedLength => Math.Min(_selectionLength, Text.Length - clampedStart);

        public void Select(int start, int length)
        {
            _selectionStart = start;
            _selectionLength = length;
            view?.updateSelection(Id, start, start + length);
        }

        public void DeselectAll()
        {
            Select(_selectionStart, 0);
        }

        public override void setClientSelection(int start, int end)
        {
            _selectionStart = storedPosition(start);
            _selectionLength = storedPosition(end) - _selectionStart;
        }
    }

    /// <summary>
    /// CheckBox and RadioButton: a value "true" or "false" from the client; a click with no
    /// value from the client checks a radio button or toggles a check box.
    /// </summary>
    public abstract class CheckButtonBase : Control
    {
        private bool _checked;

        [JsonProperty]
        public bool Checked
        {
            get => _checked;
            set => setChecked(value, true);
        }

        public bool UseVisualStyleBackColor { get; set; }

        public event EventHandler? CheckedChanged;

        protected virtual void setChecked(bool value, bool send)
        {
            if (send)
            {
                change(ref _checked, value, v => v.updateChecked(Id, value));
            }
            else
            {
                _checked = value;
            }
        }

        protected override void storeClientValue(string value)
        {
            setChecked(bool.Parse(value), false);
        }

        protected override void onClick()
        {
            if (!clientValueSent)
            {
                Checked = this is RadioButton || !Checked;
            }
            base.onClick();
        }

        protected override void onChange()
        {
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CheckBox : CheckButtonBase
    {
    }

    /// <summary>
    /// Checking a radio button unchecks the others with the same parent.
    /// </summary>
    public class RadioButton : CheckButtonBase
    {
        protected override void setChecked(bool value, bool send)
        {
            base.setChecked(value, send);
            if (value && Parent != null)
            {
                foreach (RadioButton other in Parent.Controls.OfType<RadioButton>().Where(r => r != this))
                {
                    other.setChecked(false, send);
                }
            }
        }
    }

    /// <summary>
    /// A drop-down list of strings; its value from the client is the selected index.
    /// </summary>
    public class ComboBox : Control
    {
        private int _selectedIndex = -1;

        public ComboBox()
        {
            Items = new ObjectCollection(this);
        }

        public ObjectCollection Items { get; }

        [JsonProperty("Items")]
        internal List<string> itemTexts => Items.items;

        [JsonProperty]
        public int SelectedIndex
        {
            get => _selectedIndex;
            set => change(ref _selectedIndex, value, v => v.updateSelectedIndex(Id, value));
        }

        public object? SelectedItem => _selectedIndex >= 0 && _selectedIndex < Items.items.Count ? Items.items[_selectedIndex] : null;

        public ComboBoxStyle DropDownStyle { get; set; }

        public event EventHandler? SelectedIndexChanged;

        protected override void storeClientValue(string value)
        {
            _selectedIndex = int.Parse(value);
        }

        protected override void onChange()
        {
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        public class ObjectCollection
        {
            private readonly ComboBox _owner;

            /// <summary>
            /// The items, which code may reword in place before the form is shown.
            /// </summary>
            public List<string> items = new List<string>();

            internal ObjectCollection(ComboBox owner)
            {
                _owner = owner;
            }

            public void AddRange(string[] values)
            {
                items.AddRange(values);
                _owner.view?.updateComboBoxItems(_owner.Id, new { Items = items.ToArray(), _owner.SelectedIndex });
            }
        }
    }
}
