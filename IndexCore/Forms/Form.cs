using System.Drawing;
using ESSInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace System.Windows.Forms
{
    /// <summary>
    /// A dialog the client draws. Its JSON is the whole control tree; its Size is its client size.
    /// It closes when an event leaves a DialogResult other than None or the client closes it, and
    /// its callback then runs once.
    /// </summary>
    public class Form : Control
    {
        internal IDialogView? dialogView;
        internal int pendingFocus;
        private Func<DialogResult, Task>? _callback;

        public DialogResult DialogResult { get; set; }

        /// <summary>
        /// Set when the dialog has closed and its callback has been called.
        /// </summary>
        public bool IsClosed { get; private set; }

        public Button? AcceptButton { get; set; }

        public Button? CancelButton { get; set; }

        [JsonProperty("AcceptButton")]
        internal int? acceptButtonId => AcceptButton?.Id;

        [JsonProperty("CancelButton")]
        internal int? cancelButtonId => CancelButton?.Id;

        public Size ClientSize
        {
            get => Size;
            set => Size = value;
        }

        public SizeF AutoScaleDimensions { get; set; }
        public AutoScaleMode AutoScaleMode { get; set; }
        public Size MinimumSize { get; set; }
        public bool ShowIcon { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool MaximizeBox { get; set; } = true;
        public bool MinimizeBox { get; set; } = true;
        public FormStartPosition StartPosition { get; set; }
        public FormBorderStyle FormBorderStyle { get; set; }
        public Icon? Icon { get; set; }

        public event EventHandler? Load;

        /// <summary>
        /// Called once the form's controls are set: from now on changes go to dialogView.
        /// </summary>
        public void completeInit(IDialogView dialogView)
        {
            this.dialogView = dialogView;
        }

        public void setCallback(Func<DialogResult, Task> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Marks the form closed and calls its callback; a second call (the client reporting the
        /// close of a dialog the back end closed) does nothing.
        /// </summary>
        public async Task callCallback(DialogResult result)
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            if (_callback != null)
            {
                await _callback(result);
            }
        }

        /// <summary>
        /// Raises Load once the form is shown, then sends what its JSON does not carry: the focus
        /// code asked for before.
        /// </summary>
        public void updateView()
        {
            Load?.Invoke(this, EventArgs.Empty);
            if (pendingFocus != 0)
            {
                view?.focus(pendingFocus);
            }
        }
    }

    /// <summary>
    /// A push button. Clicking one with a DialogResult gives the form that result before the
    /// Click handlers run, as in WinForms, so a handler can set it back to None to keep the
    /// dialog open.
    /// </summary>
    public class Button : Control
    {
        [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
        public DialogResult DialogResult { get; set; }

        public bool UseVisualStyleBackColor { get; set; }
        public ContentAlignment TextAlign { get; set; }

        protected override void onClick()
        {
            if (DialogResult != DialogResult.None && findForm() is Form form)
            {
                form.DialogResult = DialogResult;
            }
            base.onClick();
        }
    }
}
