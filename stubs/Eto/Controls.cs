// Stand-in for Eto.Forms controls and layouts: they keep their state and raise their events; not Eto's code.
using Eto.Drawing;

namespace Eto.Forms
{
    public enum BorderType { Bezel, Line, None }
    public enum Orientation { Horizontal, Vertical }
    public enum TextAlignment { Left, Center, Right }
    public enum VerticalAlignment { Stretch, Top, Center, Bottom }
    public enum WrapMode { None, Word, Character }

    public class Command { }

    public abstract class Widget : IDisposable
    {
        public bool IsDisposed { get; internal set; }
        /// <summary>
        /// Only marks the widget as disposed, with no native control to release, unlike Eto, where
        /// Dispose frees the platform control.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    public abstract class Control : Widget
    {
        public Color BackgroundColor { get; set; }
        public bool Enabled { get; set; } = true;
        public virtual bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public int Width { get; set; } = -1;
        public int Height { get; set; } = -1;
        public Size Size { get => new Size(Width, Height); set { Width = value.Width; Height = value.Height; } }
        /// <summary>
        /// Does nothing in this stub, while Eto moves keyboard focus to the control.
        /// </summary>
        public void Focus() { }
        internal virtual IEnumerable<Control> Children => Enumerable.Empty<Control>();
    }

    public abstract class Container : Control
    {
        public Size ClientSize { get; set; }
    }

    public abstract class Layout : Container { }

    public class Panel : Container
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        internal override IEnumerable<Control> Children => new[] { Content };
    }

    public class Scrollable : Panel
    {
        public BorderType Border { get; set; } = BorderType.Bezel;
        public bool ExpandContentWidth { get; set; } = true;
    }

    public abstract class CommonControl : Control
    {
        public Font Font { get; set; }
    }

    public abstract class TextControl : CommonControl
    {
        public virtual string Text { get; set; } = string.Empty;
        public Color TextColor { get; set; }
    }

    public class Label : TextControl
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; } = WrapMode.Word;
    }

    public class TextBox : TextControl
    {
        public string PlaceholderText { get; set; }
    }

    public class PasswordBox : TextControl { }

    public class Button : TextControl
    {
        public event EventHandler<EventArgs> Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class CheckBox : TextControl
    {
        bool? isChecked = false;
        public bool ThreeState { get; set; }
        public event EventHandler<EventArgs> CheckedChanged;
        public bool? Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public class RadioButton : TextControl
    {
        readonly List<RadioButton> group;
        bool isChecked;
        public RadioButton() { group = new List<RadioButton> { this }; }
        public RadioButton(RadioButton controller) : this()
        {
            if (controller == null) return;
            group = controller.group;
            group.Add(this);
        }
        public event EventHandler<EventArgs> CheckedChanged;
        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                if (value) foreach (var other in group.Where(r => r != this)) other.Checked = false;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ListItem
    {
        string key;
        public string Text { get; set; }
        public string Key { get => key ?? Text; set => key = value; }
        public override string ToString() => Text;
    }

    public abstract class ListControl : CommonControl
    {
        IEnumerable<object> dataStore;
        int selectedIndex = -1;
        public event EventHandler<EventArgs> SelectedIndexChanged;

        public IEnumerable<object> DataStore
        {
            get => dataStore;
            set { dataStore = value; SelectedIndex = -1; }
        }

        internal List<object> Items => dataStore?.ToList() ?? new List<object>();
        internal static string ItemText(object o) => o is ListItem li ? li.Text : o?.ToString() ?? string.Empty;
        internal static string ItemKey(object o) => o is ListItem li ? li.Key : o?.ToString() ?? string.Empty;

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (value < -1 || value >= Items.Count) value = -1;
                if (selectedIndex == value) return;
                selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SelectedKey
        {
            get { var items = Items; return selectedIndex >= 0 && selectedIndex < items.Count ? ItemKey(items[selectedIndex]) : null; }
            set => SelectedIndex = Items.FindIndex(o => ItemKey(o) == value);
        }
    }

    public class DropDown : ListControl { }
    public class ListBox : ListControl { }

    public class ImageView : Control
    {
        public Image Image { get; set; }
    }

    public class WebView : Control
    {
        Uri url;
        /// <summary>
        /// Setting the address only prints it to the console, and Reload prints it again; nothing
        /// is fetched or shown, unlike Eto's WebView, which navigates to the page.
        /// </summary>
        public Uri Url
        {
            get => url;
            set { url = value; Console.WriteLine("WebView: " + value); }
        }
        public void Reload() => Console.WriteLine("WebView (reload): " + url);
    }

    // ---- layouts ----

    public abstract class DynamicItem
    {
        internal abstract IEnumerable<Control> Controls { get; }
        public static implicit operator DynamicItem(Control control) => new DynamicControl { Control = control };
    }

    public class DynamicControl : DynamicItem
    {
        public Control Control { get; set; }
        internal bool? XScale { get; set; }
        internal bool? YScale { get; set; }
        internal override IEnumerable<Control> Controls => new[] { Control };
    }

    public class DynamicRow : DynamicItem
    {
        public List<DynamicItem> Items { get; } = new List<DynamicItem>();
        internal override IEnumerable<Control> Controls => Items.Where(i => i != null).SelectMany(i => i.Controls);
    }

    public class DynamicLayout : Layout
    {
        public List<DynamicItem> Rows { get; } = new List<DynamicItem>();
        public Padding? Padding { get; set; }
        public Size? Spacing { get; set; }
        public Size? DefaultSpacing { get; set; }

        public DynamicControl Add(Control control, bool? xscale = null, bool? yscale = null)
        {
            var item = new DynamicControl { Control = control, XScale = xscale, YScale = yscale };
            Rows.Add(item);
            return item;
        }

        public DynamicRow AddRow(params Control[] controls)
        {
            var row = new DynamicRow();
            foreach (var c in controls ?? new Control[] { null }) row.Items.Add(new DynamicControl { Control = c });
            Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Adds an ordinary row here, so its cells share columns with the other rows, whereas Eto
        /// puts the controls in a table of their own.
        /// </summary>
        public DynamicRow AddSeparateRow(params Control[] controls) => AddRow(controls);

        internal override IEnumerable<Control> Children => Rows.Where(r => r != null).SelectMany(r => r.Controls);
    }

    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public Control Control { get; set; }
        internal bool Expand { get; set; }
        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Layout
    {
        public List<StackLayoutItem> Items { get; } = new List<StackLayoutItem>();
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public Padding Padding { get; set; }
        internal override IEnumerable<Control> Children => Items.Where(i => i != null).Select(i => i.Control);
    }

    public class TableCell
    {
        public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
        public Control Control { get; set; }
        internal bool ScaleWidth { get; set; }
        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        public TableRow(params TableCell[] cells) { if (cells != null) Cells.AddRange(cells); }
        internal List<TableCell> Cells { get; } = new List<TableCell>();
        public bool ScaleHeight { get; set; }
    }

    public class TableLayout : Layout
    {
        public List<TableRow> Rows { get; } = new List<TableRow>();
        public Padding Padding { get; set; }
        public Size Spacing { get; set; }
        internal override IEnumerable<Control> Children => Rows.Where(r => r != null).SelectMany(r => r.Cells).Where(c => c != null).Select(c => c.Control);
    }
}
