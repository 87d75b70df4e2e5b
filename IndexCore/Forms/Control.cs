using System.Collections;
using System.ComponentModel;
using System.Drawing;
using ESSInterfaces;
using Newtonsoft.Json;
using SolmeriaForms;

namespace System.Windows.Forms
{
    /// <summary>
    /// The root of the forms library: a control that the client draws from its JSON (the members
    /// marked JsonProperty) and that code changes through its properties. Once its form is shown
    /// (Form.completeInit), each change code makes goes to the client through the form's
    /// IDialogView; what the user does comes back through setClientValue, setClientSelection and
    /// dispatchJSEvent.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Control : Component
    {
        private static int _lastId;
        // Counts dispatched events, so that a value the client sent is known to belong to the
        // event that follows it (see clientValueSent).
        private static int _dispatches;
        private int _valueDispatch = -1;
        private string _text = "";
        private bool _enabled = true;
        private bool _visible = true;

        public Control()
        {
            Id = Interlocked.Increment(ref _lastId);
            Controls = new ControlCollection(this);
        }

        /// <summary>
        /// Unique in the process; the client names controls by it in its events.
        /// </summary>
        [JsonProperty(Order = -2)]
        public int Id { get; }

        /// <summary>
        /// The forms library's class this control is, e.g. "Button" for a Button, "Form" for a
        /// dialog.
        /// </summary>
        [JsonProperty("type", Order = -3)]
        internal string type
        {
            get
            {
                Type t = GetType();
                while (t.Namespace != typeof(Control).Namespace)
                {
                    t = t.BaseType!;
                }
                return t.Name;
            }
        }

        [JsonProperty]
        public string Name { get; set; } = "";

        [JsonProperty]
        public string Text
        {
            get => _text;
            set => change(ref _text, value ?? "", v => v.updateText(Id, _text));
        }

        public Point Location { get; set; }

        public Size Size { get; set; }

        [JsonProperty("Location")]
        internal object location => new { Location.X, Location.Y };

        [JsonProperty("Size")]
        internal object size => new { Size.Width, Size.Height };

        [JsonProperty]
        public bool Enabled
        {
            get => _enabled;
            set => change(ref _enabled, value, v => v.updateEnabled(Id, value));
        }

        [JsonProperty]
        public bool Visible
        {
            get => _visible;
            set => change(ref _visible, value, v => v.updateVisible(Id, value));
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Font? Font { get; set; }

        [JsonProperty(Order = 1)]
        public ControlCollection Controls { get; }

        public Control? Parent { get; private set; }

        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public AnchorStyles Anchor { get; set; } = AnchorStyles.Top | AnchorStyles.Left;
        public bool AutoSize { get; set; }
        public Color BackColor { get; set; }
        public Padding Margin { get; set; }
        public RightToLeft RightToLeft { get; set; }
        public object? Tag { get; set; }

        public event EventHandler? Click;
        public event EventHandler? DoubleClick;
        public event EventHandler? TextChanged;
#pragma warning disable CS0067 // The client paints the dialogs; nothing here raises Paint.
        public event PaintEventHandler? Paint;
#pragma warning restore CS0067

        /// <summary>
        /// The form this control is on (itself for a form), or null while it is on none.
        /// </summary>
        internal Form? findForm()
        {
            Control control = this;
            while (control.Parent != null)
            {
                control = control.Parent;
            }
            return control as Form;
        }

        /// <summary>
        /// Where changes go: the view of the form once it is shown, and until it is closed.
        /// </summary>
        internal IDialogView? view => findForm() is Form { IsClosed: false } form ? form.dialogView : null;

        /// <summary>
        /// Stores a new value and, when it differs and the form is shown, tells the client.
        /// </summary>
        protected void change<T>(ref T field, T value, Action<IDialogView> send)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            if (view is IDialogView v)
            {
                send(v);
            }
        }

        /// <summary>
        /// Asks the client to focus this control; before the form is shown, the form keeps the
        /// request for updateView.
        /// </summary>
        public bool Focus()
        {
            if (view is IDialogView v)
            {
                v.focus(Id);
            }
            else if (findForm() is Form form)
            {
                form.pendingFocus = Id;
            }
            return true;
        }

        public void Select()
        {
            Focus();
        }

        public void Hide()
        {
            Visible = false;
        }

        // The client lays the controls out from their locations and sizes, so the layout calls
        // of the designer code have nothing to do.
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }

        /// <summary>
        /// Stores what the user typed, ticked or selected, as the client sends it, without sending
        /// it back and without raising an event (dispatchJSEvent raises it).
        /// </summary>
        public void setClientValue(string value)
        {
            _valueDispatch = _dispatches;
            storeClientValue(value);
        }

        /// <summary>
        /// The value of a control with text is its text.
        /// </summary>
        protected virtual void storeClientValue(string value)
        {
            _text = value;
        }

        /// <summary>
        /// True when the client sent this control's value for the event being dispatched.
        /// </summary>
        protected bool clientValueSent => _valueDispatch == _dispatches;

        /// <summary>
        /// Stores the text selection the client sent (character positions, end exclusive).
        /// </summary>
        public virtual void setClientSelection(int start, int end)
        {
            throw new InvalidOperationException(type + " " + Name + " has no text selection.");
        }

        /// <summary>
        /// Raises the event the client reports ("click", "change", "dblclick", "linkclick"). The
        /// task ends when the handlers have finished, async void ones included, and faults with
        /// the first exception a handler throws.
        /// </summary>
        public Task dispatchJSEvent(string eventType)
        {
            try
            {
                return HandlerContext.Run(() => raise(eventType));
            }
            finally
            {
                Interlocked.Increment(ref _dispatches);
            }
        }

        protected virtual void raise(string eventType)
        {
            switch (eventType)
            {
                case "click":
                    onClick();
                    break;
                case "change":
                    onChange();
                    break;
                case "dblclick":
                    DoubleClick?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    throw new ArgumentException($"{type} {Name} has no event \"{eventType}\".");
            }
        }

        protected virtual void onClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void onChange()
        {
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A control's children; adding one makes this its parent.
        /// </summary>
        public class ControlCollection : IEnumerable<Control>
        {
            private readonly Control _owner;
            private readonly List<Control> _controls = new List<Control>();

            internal ControlCollection(Control owner)
            {
                _owner = owner;
            }

            public void Add(Control control)
            {
                control.Parent = _owner;
                _controls.Add(control);
            }

            public IEnumerator<Control> GetEnumerator() => _controls.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
