using System;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelvaTor.Core.Utility
{
    /// <summary>
    /// Rights of the running process. <see cref="GetUACShieldImage"/> is the only member that
    /// touches WPF (for the shell's buttons); the others run anywhere.
    /// </summary>
    public static class UACHelper
    {
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether a file can be created in the directory (or, when it does not exist yet, in its
        /// nearest existing parent, where it would be created).
        /// </summary>
        public static bool HasWritePermissionOnDirectory(string path)
        {
            try
            {
                var directory = Path.GetFullPath(path);
                while (!Directory.Exists(directory))
                {
                    directory = Path.GetDirectoryName(directory);
                    if (directory == null) return false;
                }

                var probe = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The system's shield icon at the given height.
        /// </summary>
        public static ImageSource GetUACShieldImage(int size)
        {
            var icon = System.Drawing.SystemIcons.Shield;
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
            image.Freeze();
            return image;
        }
    }
}
