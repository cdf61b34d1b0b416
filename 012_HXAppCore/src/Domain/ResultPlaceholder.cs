/*
 * Stands in for a stored result of an experiment whether or not it is loaded: Location is fixed at
 * construction and Result is non-null only while open. Open loads through Result.Open, Save does
 * nothing while closed, Close just drops the reference without saving, and Delete also empties the
 * loaded run results before removing the file.
 */
namespace HXApp.Core.Domain
{
    public class ResultPlaceholder
    {
        public ResultPlaceholder(Experiment experiment, string location)
        {
            Experiment = experiment;
            Location = location;
        }

        public ResultPlaceholder(Experiment experiment, Result result)
        {
            Experiment = experiment;
            Result = result;
            // The location is read from the given result, so a null result throws here.
            Location = result.Location;
        }

        public Experiment Experiment { get; }

        public string Location { get; }

        public Result Result { get; set; }

        public bool IsOpen => Result != null;

        /// <summary>
        /// While closed the name comes from the path alone, so a location ending in "abc.ext" reads
        /// "[Not Open] abc".
        /// </summary>
        public string Name => !IsOpen ? "[Not Open] " + System.IO.Path.GetFileNameWithoutExtension(Location) : Result.Name;

        public void Open()
        {
            Result = Result.Open(Experiment, Location);
        }

        public void Save()
        {
            if (Result != null)
            {
                Result.Save();
            }
        }

        public void Close()
        {
            Result = null;
        }

        public void Delete()
        {
            if (IsOpen)
            {
                Result.RunResults.Clear();
                Result = null;
            }
            if (System.IO.File.Exists(Location))
            {
                System.IO.File.Delete(Location);
            }
        }
    }
}
