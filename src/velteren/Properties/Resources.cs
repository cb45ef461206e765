/*
 * Serves the bitmaps embedded under velteren.Properties.Resources; each property looks its image
 * up by name on every read and casts the result to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace velteren.Properties
{
    /// <summary>
    /// The images of Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Bound to this assembly, so the lookups search the resource file embedded in it.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("velteren.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap edrewe_schriftzug
        {
            get { return (Bitmap)resourceManager.GetObject("edrewe_schriftzug"); }
        }

        internal static Bitmap edlohn_schriftzug
        {
            get { return (Bitmap)resourceManager.GetObject("edlohn_schriftzug"); }
        }

        internal static Bitmap splashscreen
        {
            get { return (Bitmap)resourceManager.GetObject("splashscreen"); }
        }
    }
}
