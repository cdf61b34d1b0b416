/*
 * Command-line downloader that acts only when both "-t" and "-p" are passed. Main joins every
 * argument after "-p" into one string, strips braces and splits it on commas into name, link and
 * path, then hands link and path to DownloadFile when the type is "download". DownloadFile writes
 * to a temporary sibling file first and then moves it into place, renaming any existing file to a
 * numbered backup. Failures are caught and written to standard error.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;

namespace SelvaTorTask {
    public static class SelvaTorTask {
        private static readonly string TempDownloadString = ".mssdownload";
        private static readonly string BackupDownloadString = ".backup";

        private static readonly string DownloadCommand = "download";

        public static void Main(string[] args) {
            if (args.Length == 0 || !args.Contains("-t") || !args.Contains("-p"))
                return;

            var commandlineArgs = args.ToList<string>();
            var typeIndex = commandlineArgs.IndexOf("-t") + 1; ;
            var jobInfoIndex = commandlineArgs.IndexOf("-p") + 1;

            // Get all job arguments
            var jobInfoString = args[jobInfoIndex];
            for (int i = jobInfoIndex + 1; i < args.Length; ++i) { jobInfoString += " " + args[i]; }
            // Remove brackets and parse JobInfo
            jobInfoString = Regex.Replace(jobInfoString, "[\\{\\}]", System.String.Empty);
            // Get fields from commandline
            var jobProperties = Regex.Split(jobInfoString, ",");

            if (args[typeIndex] == DownloadCommand) {
                // Fields are taken by position, so a comma inside any field shifts the following
                // fields.
                var jobName = jobProperties[0];
                var jobLink = jobProperties[1];

                var jobDownloadPath = jobProperties[2];

                Console.WriteLine("Name : " + jobName);
                Console.WriteLine("Link : " + jobLink);
                Console.WriteLine("Path : " + jobDownloadPath);
                try {
                    // Download files
                    DownloadFile(jobLink, jobDownloadPath);
                    Console.WriteLine("DONE " + jobName);
                } catch (System.Exception e) {
                    System.Console.Error.WriteLine("ERROR  jobName: '" + jobName + "' Exception: '" + e?.ToString() + "'");
                }
            }
        }

        private static void DownloadFile(string link, string path) {
            // Download in temp
            WebClient wc = new WebClient();
            wc.DownloadFile(link, path + TempDownloadString);

            // Move downloaded file to destination path
            if (!File.Exists(path)) File.Move(path + TempDownloadString, path);
            else {
                var backup = BackupDownloadString;
                var backupNumber = 2;
                // Backup suffixes are tried in the order ".backup", ".backup2", ".backup3" and so
                // on, and the first unused one is taken.
                while (File.Exists(path + backup)) {
                    backup = BackupDownloadString + backupNumber.ToString();
                    backupNumber++;
                }
                // The existing file must be moved aside first, because File.Move throws when the
                // destination already exists.
                File.Move(path, path + backup);
                File.Move(path + TempDownloadString, path);
            }
        }
    }
}
