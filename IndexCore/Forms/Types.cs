using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace System.Windows.Forms
{
    public struct LinkArea
    {
        public LinkArea(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; set; }
        public int Length { get; set; }
    }

    public struct Padding
    {
        public Padding(int all)
        {
            All = all;
        }

        public int All { get; set; }
    }

    // The event arguments carry nothing the handlers read.
    public class PaintEventArgs : EventArgs
    {
    }

    public class LinkLabelLinkClickedEventArgs : EventArgs
    {
    }

    public class ListViewItemSelectionChangedEventArgs : EventArgs
    {
    }

    public delegate void PaintEventHandler(object sender, PaintEventArgs e);

    public delegate void LinkLabelLinkClickedEventHandler(object sender, LinkLabelLinkClickedEventArgs e);

    public delegate void ListViewItemSelectionChangedEventHandler(object sender, ListViewItemSelectionChangedEventArgs e);
}

namespace System.Drawing
{
    /// <summary>
    /// A font as the designer code names it; in JSON its name, size in points and style.
    /// </summary>
    public class Font
    {
        public Font(string familyName, float emSize, FontStyle style, GraphicsUnit unit, byte gdiCharSet)
        {
            Name = familyName;
            Size = emSize;
            Style = style;
        }

        public string Name { get; }
        public float Size { get; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FontStyle Style { get; }
    }

    /// <summary>
    /// An image, kept as its PNG data.
    /// </summary>
    public class Image
    {
        public Image(byte[] png)
        {
            Png = png;
        }

        public byte[] Png { get; }
    }

    /// <summary>
    /// A window icon. The dialogs' resources hold none, so Form.Icon stays null.
    /// </summary>
    public class Icon
    {
    }
}
