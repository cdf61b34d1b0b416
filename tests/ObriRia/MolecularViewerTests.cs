/*
 * Checks that the molecular viewer module starts the executable set as PyMOLPath and writes its
 * commands to that process's input. A shell script records what it reads and exits once the range
 * selection arrives, after which the module's closed event is awaited. A static constructor first
 * registers an assembly resolver that supplies a PresentationCore holding an empty Color type, so
 * the viewer's types can load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Modules.MolecularViewer;
using SelvaTor.Core;
using Xunit;

namespace SelvaTor.Tests.ObriRia
{
    public class MolecularViewerTests
    {
        /// <summary>
        /// A static constructor runs before any test of this class touches MolecularViewerModule,
        /// so the resolver is registered in time.
        /// </summary>
        static MolecularViewerTests()
        {
            LetColorLoad();
        }

        /// <summary>
        /// Set on the first call so repeated calls, from here or from another test, register the
        /// resolver only once.
        /// </summary>
        private static bool _colorLoads;

        /// <summary>
        /// Mono has no WPF: the viewer's signatures name System.Windows.Media.Color, so an empty
        /// type of that name lets the handle load where PresentationCore is missing. A test that
        /// loads the viewer's types earlier (the shell's composition) calls it first.
        /// </summary>
        internal static void LetColorLoad()
        {
            if (_colorLoads)
            {
                return;
            }
            _colorLoads = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                if (!args.Name.StartsWith("PresentationCore,"))
                {
                    // Returning null leaves every other assembly name to normal resolution.
                    return null;
                }
                // Builds an in-memory assembly named PresentationCore whose only type is a public
                // sealed struct System.Windows.Media.Color with no members.
                var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationCore"), AssemblyBuilderAccess.Run);
                assembly.DefineDynamicModule("PresentationCore").DefineType("System.Windows.Media.Color", TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType)).CreateType();
                return assembly;
            };
        }

        [Fact]
        public void ModuleStartsPyMOLAndSendsTheCommandText()
        {
            // A stand-in PyMOL records the command lines it reads and quits after the range selection.
            var dir = Path.Combine(Path.GetTempPath(), "pymol-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var received = Path.Combine(dir, "received.txt");
            var pymol = Path.Combine(dir, "pymol");
            // The script appends each line it reads to received.txt and exits with status 0 on a
            // line containing "chain A)", which only the range selection produces.
            File.WriteAllText(pymol, "#!/bin/sh\nwhile read line; do echo \"$line\" >> '" + received + "'; case \"$line\" in *\"chain A)\"*) exit 0;; esac; done\n");
            // The script needs execute permission before the module can start it; this relies on a
            // Unix chmod being on the path.
            Process.Start("chmod", "+x " + pymol).WaitForExit();
            global::ObriRia.Modules.MolecularViewer.Properties.Settings.Default.PyMOLPath = pymol;

            var events = new EventAggregator();
            IMolecularViewerHandle viewer = null;
            var closed = new ManualResetEventSlim();
            // Subscribing on the publisher thread sets viewer during Publish, so it can be
            // asserted right after Publish returns.
            events.GetEvent<MolecularViewerLoadedEvent>().Subscribe(v => viewer = v, ThreadOption.PublisherThread, true, null);
            events.GetEvent<MolecularViewerClosedEvent>().Subscribe(p => closed.Set(), ThreadOption.PublisherThread, true, null);
            new MolecularViewerModule(events).Initialize();

            events.GetEvent<OpenMolecularViewerEvent>().Publish(string.Empty);
            Assert.NotNull(viewer);
            viewer.FindAndSelectSequence("PEPTIDE");
            viewer.SelectAminoAcidRanges(new[] { Tuple.Create(new Range(3, 7), "A") });

            // Waits up to ten seconds for the closed event, which fires once the script has
            // exited.
            Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
            var text = File.ReadAllText(received);
            // The module's commands arrive on one line separated by semicolons: both scripts are
            // run before findseq, and Range(3, 7) with chain "A" becomes "resi 3-7 and chain A".
            // \S* lets the scripts' directory vary.
            Assert.Matches(@"^run \S*findseq\.py;run \S*draw_links\.py;findseq PEPTIDE, all, PEPTIDE;select \(resi 3-7 and chain A\);", text);
            // The two Python scripts must sit in the directory of the module assembly.
            var scripts = Path.GetDirectoryName(new Uri(typeof(MolecularViewerModule).Assembly.CodeBase).LocalPath);
            Assert.True(File.Exists(Path.Combine(scripts, "findseq.py")) && File.Exists(Path.Combine(scripts, "draw_links.py")));
            Directory.Delete(dir, true);
        }
    }
}
