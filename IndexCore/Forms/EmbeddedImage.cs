/*
 * Loads a PNG resource embedded in an assembly into an Image, throwing
 * MissingManifestResourceException with the resource's name when there is none.
 */
using System.Drawing;
using System.Reflection;
using System.Resources;

namespace IndexCore
{
    public static class EmbeddedImage
    {
        /// <summary>
        /// The image held by an assembly's embedded PNG resource.
        /// </summary>
        public static Image load(Assembly assembly, string resourceName)
        {
            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new MissingManifestResourceException(resourceName);
            using MemoryStream png = new MemoryStream();
            stream.CopyTo(png);
            // The Image gets the bytes themselves, so the whole resource is copied out before both
            // streams are disposed.
            return new Image(png.ToArray());
        }
    }
}
