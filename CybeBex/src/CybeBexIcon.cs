/*
 * Provides the plugin's branding images from resources embedded in the assembly: a PNG logo as a
 * cached base64 data URI, and an SVG icon rendered to a Bitmap at a requested size through Rhino's
 * DrawingUtilities. Every failure path returns an empty string or a blank bitmap of the requested
 * size instead of throwing.
 */
using System;
using System.Drawing;
using Rhino.UI;

namespace CybeBex
{
    public static class CybeBexIcon
    {
        public const string ResourceName = "CybeBex.Resources.Raven.svg";
        public const string LogoResourceName = "CybeBex.Resources.RavenLogo.png";
        static string _logoDataUri;

        public static string LogoDataUri()
        {
            // Caches whatever the first load returns, including an empty string on failure, so a
            // missing resource is not looked up again.
            return _logoDataUri ?? (_logoDataUri = LoadDataUri(LogoResourceName, "image/png"));
        }

        static string LoadDataUri(string resourceName, string mimeType)
        {
            try
            {
                using (var stream = typeof(CybeBexIcon).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return "";
                    using (var ms = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // Gives a string of the form "data:image/png;base64," followed by the
                        // encoded bytes.
                        return "data:" + mimeType + ";base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Square shortcut: a size of 32 gives a 32×32 bitmap.
        /// </summary>
        public static Bitmap Bitmap(int size)
        {
            return Bitmap(size, size);
        }

        /// <summary>
        /// Reads the SVG text and renders it again on every call; nothing is cached. A blank bitmap
        /// is returned when the resource is missing, when rendering returns null, or when anything
        /// throws.
        /// </summary>
        public static Bitmap Bitmap(int width, int height)
        {
            try
            {
                using (var stream = typeof(CybeBexIcon).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                        return new Bitmap(width, height);
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        return DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), width, height, true)
                            ?? new Bitmap(width, height);
                    }
                }
            }
            catch { return new Bitmap(width, height); }
        }
    }
}
