/*
 * Represents a result file at Location and holds the loaded Result only while it is open. Open
 * loads it, Save writes only when it is loaded, Close drops it without saving, and Delete clears
 * its run results and removes the file.
 */
using System.IO;
using SelvaTor.Core.Domain;

namespace CrossLink.Core.Domain {
    public class ResultPlaceholder {
        public ResultPlaceholder(Experiment experiment, string location) {
            Experiment = experiment;
            Location = location;
        }

        public ResultPlaceholder(Experiment experiment, Result result) {
            Experiment = experiment;
            Result = result;
            // Location is read from the result, so a null result throws here.
            Location = result.Location;
        }

        public Experiment Experiment { get; }
        public string Location { get; }
        public Result Result { get; set; }

        public bool IsOpen { get { return Result != null; } }
        public string Name {
            get {
                // An unopened placeholder shows its file name without the extension.
                return IsOpen ? Result.Name : "[Not Open] " + Path.GetFileNameWithoutExtension(Location); 
            }
        }

        public void Open() {
            // Calling this again reloads from Location and replaces any Result that is already
            // open.
            Result = Result.Open(Experiment, Location);
        }

        public void Save() {
            Result?.Save();
        }

        public void Close() {
            Result = null;
        }

        public void Delete()
        {
            if (IsOpen)
            {
                Result.RunResults.Clear();
                Result = null;
            }

            if (File.Exists(Location))
            {
                File.Delete(Location);
            }
        }
    }
}
