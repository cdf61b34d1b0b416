/*
 * Runs the task program's download command twice from one local file URI, checking that the second
 * run overwrites the target while the earlier content survives in target plus ".backup".
 */
using System;
using System.IO;
using Xunit;

namespace SelvaTor.Tests
{
    public class SelvaTorTaskTests
    {
        [Fact]
        public void DownloadKeepsPreviousFileAsBackup()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var source = Path.Combine(dir, "source.txt");
            var target = Path.Combine(dir, "target.txt");
            // A file URI lets the download read the local source file.
            var link = new Uri(source).AbsoluteUri;

            File.WriteAllText(source, "first");
            global::SelvaTorTask.SelvaTorTask.Main(new[] { "-t", "download", "-p", "{data," + link + "," + target + "}" });
            Assert.Equal("first", File.ReadAllText(target));

            File.WriteAllText(source, "second");
            global::SelvaTorTask.SelvaTorTask.Main(new[] { "-t", "download", "-p", "{data," + link + "," + target + "}" });
            Assert.Equal("second", File.ReadAllText(target));
            Assert.Equal("first", File.ReadAllText(target + ".backup"));
        }
    }
}
