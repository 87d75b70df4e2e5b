using System.Drawing;
using IndexCore;

namespace PelneLin.Properties
{
    /// <summary>
    /// The dialogs' images, from the PNG files beside this one (embedded in the assembly).
    /// </summary>
    internal static class Resources
    {
        internal static Image error => EmbeddedImage.load(typeof(Resources).Assembly, "PelneLin.Properties.error.png");

        internal static Image indexfolder_48 => EmbeddedImage.load(typeof(Resources).Assembly, "PelneLin.Properties.indexfolder_48.png");
    }
}
