using System.Drawing;
using System.Resources;

namespace WindowsUI.Properties
{
    /// <summary>
    /// The images of Resources.resx (placeholders: blank PNGs).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must match the embedded resource's name. If it does not, the first lookup
        /// throws MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager rm = new ResourceManager("WindowsUI.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// GetObject returns null for a name that is not in the resources. The cast throws if the
        /// entry is not a Bitmap.
        /// </summary>
        private static Bitmap Get(string name) => (Bitmap)rm.GetObject(name);

        /// <summary>
        /// Each property does a new lookup by its own name, so the names must match the resx
        /// entries exactly.
        /// </summary>
        internal static Bitmap m_radio_on_32_32 => Get("m_radio_on_32_32");
        internal static Bitmap m_radio_off_32_32 => Get("m_radio_off_32_32");
        internal static Bitmap m_check_on_32_32 => Get("m_check_on_32_32");
        internal static Bitmap m_check_off_32_32 => Get("m_check_off_32_32");
        internal static Bitmap m_print_32_32 => Get("m_print_32_32");
        internal static Bitmap m_diagnostics_32_32 => Get("m_diagnostics_32_32");
        internal static Bitmap m_help_32_32 => Get("m_help_32_32");
        internal static Bitmap sign_in_32_32 => Get("sign_in_32_32");
        internal static Bitmap administrator_32_32 => Get("administrator_32_32");
        internal static Bitmap m_help_20_20 => Get("m_help_20_20");
        internal static Bitmap m_search_20_20 => Get("m_search_20_20");
        internal static Bitmap checkbox_on_18_18 => Get("checkbox_on_18_18");
        internal static Bitmap checkbox_off_18_18 => Get("checkbox_off_18_18");
        internal static Bitmap torrarionet_18_18 => Get("torrarionet_18_18");
        internal static Bitmap warning_18_18 => Get("warning_18_18");
        internal static Bitmap empty_18_18 => Get("empty_18_18");
        internal static Bitmap loader => Get("loader");
        internal static Bitmap logo => Get("logo");
    }
}
