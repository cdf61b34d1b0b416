using System;
using System.IO;
using SelvaTor.Core.Domain;

namespace SelvaTor.Core
{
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

    /// <summary>
    /// Fixed strings shared by the data providers and their callers.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// The MS level of survey (precursor) scans.
        /// </summary>
        public const string MS1TermString = "1";

        /// <summary>
        /// The MS level of fragment scans.
        /// </summary>
        public const string MS2TermString = "2";
    }
}
