using System.Drawing;

namespace CVTray.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The tray icon, embedded in the assembly.
        /// </summary>
        internal static Icon cv => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("CVTray.cv.ico"));
    }
}
