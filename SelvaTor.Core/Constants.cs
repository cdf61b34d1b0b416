using System;
using System.IO;
using SelvaTor.Core.Domain;

namespace SelvaTor
{
    /// <summary>
    /// Values of the application shared by its parts (in namespace SelvaTor, so that the parts
    /// find it without a using and it does not collide with the families' own Constants).
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The tag of routines that suit every experiment type.
        /// </summary>
        public static readonly Tag GeneralTag = new Tag("General");

        /// <summary>
        /// The application's own components have this application name.
        /// </summary>
        public const string ApplicationNameSpace = "SelvaTor";

        /// <summary>
        /// Components installed for all users.
        /// </summary>
        public static string GlobalComponentsFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationNameSpace, "Components");

        /// <summary>
        /// Components installed for the current user.
        /// </summary>
        public static string LocalComponentsFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationNameSpace, "Components");
    }
}
