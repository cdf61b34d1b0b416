/*
 * Tests ProcessingRoutineBase through a routine with two step selectors. Scale offers a Shifter
 * and a Scaler, and Shift offers a Shifter. Execute scales then shifts the values of a Notebook
 * experiment and reports progress after each step. The first test runs it on a BackgroundWorker
 * and checks the values and the progress reports. The second saves the routine's parameters
 * through PersistedProcessingRoutine and the XML serializer, then restores them into a new routine
 * with SetParameters.
 */
namespace SelvaTor.Tests.Core
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Serialization;
    using Xunit;

    public class ProcessingRoutineTests
    {
        public enum Rounding { None, Floor }

        public class Scaler : ProcessingStepBase
        {
            /// <summary>
            /// Factor is hidden from property grids yet persisted. Rounding has no
            /// PersistentParameter attribute, but the second test still expects it back after
            /// SetParameters.
            /// </summary>
            [PersistentParameter]
            [Browsable(false)]
            public double Factor { get; set; } = 1;

            public Rounding Rounding { get; set; }

            /// <summary>
            /// Floor applies after scaling, e.g. 3 × 2.5 = 7.5 gives 7.
            /// </summary>
            public double Apply(double value) => Rounding == Rounding.Floor ? System.Math.Floor(value * Factor) : value * Factor;
        }

        public class Shifter : ProcessingStepBase
        {
            /// <summary>
            /// Persisted under the name "By" rather than the property name.
            /// </summary>
            [PersistentParameter("By")]
            public double Offset { get; set; }
        }

        public class Notebook : ExperimentBase
        {
            public List<double> Values { get; } = new List<double>();
            public override void Save() { }
        }

        public class ScaleAndShift : ProcessingRoutineBase
        {
            public ScaleAndShift()
            {
                // A new routine's Scale selection is its first option, the Shifter. Passing true
                // leaves Shift with no selection at first, as the second test asserts.
                Scale = new ProcessingStepSelector("Scale", new IProcessingStep[] { new Shifter(), new Scaler() });
                Shift = new ProcessingStepSelector("Shift", new IProcessingStep[] { new Shifter() }, true);
                // Shift is registered first and Scale is then inserted at index 0, so
                // ProcessingSteps lists Scale before Shift.
                RegisterStep(Shift);
                RegisterStep(0, Scale);
            }

            public ProcessingStepSelector Scale { get; }
            public ProcessingStepSelector Shift { get; }
            public override string TypeId => "test-scale-and-shift";
            public override string Name => "Scale and shift";

            public override void Execute(BackgroundWorker worker, ExperimentBase experiment)
            {
                var notebook = (Notebook)experiment;
                // With a finish of 2 steps, the reports arrive at 0, 50 and 100 percent.
                ResetProgress(worker);
                SetProgressFinish(ProcessingSteps.Count);
                // The cast needs a Scaler selected in Scale; with the default Shifter it throws.
                var scaler = (Scaler)Scale.SelectedProcessingStep;
                for (var i = 0; i < notebook.Values.Count; i++)
                    notebook.Values[i] = scaler.Apply(notebook.Values[i]);
                ReportProgressAndIncrement(worker, "Scaled");
                // Shift may have no selection, and then the values are not shifted.
                if (Shift.SelectedProcessingStep is Shifter shifter)
                    for (var i = 0; i < notebook.Values.Count; i++)
                        notebook.Values[i] += shifter.Offset;
                ReportProgressAndIncrement(worker, "Shifted");
            }
        }

        [Fact]
        public void ARoutineRunsOnABackgroundWorkerAndReportsEachStep()
        {
            var routine = new ScaleAndShift();
            Assert.Equal(new[] { "Scale", "Shift" }, new[] { routine.ProcessingSteps[0].Key, routine.ProcessingSteps[1].Key });
            // Factor 3 and Offset 1 turn 1 into 4 and 2 into 7.
            routine.Scale.SelectedProcessingStep = routine.Scale.ProcessingSteps[1];
            ((Scaler)routine.Scale.SelectedProcessingStep).Factor = 3;
            routine.Shift.SelectedProcessingStep = routine.Shift.ProcessingSteps[0];
            ((Shifter)routine.Shift.SelectedProcessingStep).Offset = 1;
            var notebook = new Notebook();
            notebook.Values.AddRange(new[] { 1.0, 2.0 });

            var progress = new List<(int, object)>();
            var done = new ManualResetEventSlim();
            var previous = SynchronizationContext.Current;
            // Without a synchronization context, BackgroundWorker does not post its events to a
            // captured context that this test thread would never pump; the previous context is
            // restored in finally.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.DoWork += (s, e) => routine.Execute((BackgroundWorker)s, notebook);
                worker.ProgressChanged += (s, e) => { lock (progress) progress.Add((e.ProgressPercentage, e.UserState)); };
                worker.RunWorkerCompleted += (s, e) => done.Set();
                worker.RunWorkerAsync();
                // The wait is bounded at 10 seconds, so a hung routine fails the test instead of
                // blocking it.
                Assert.True(done.Wait(10000));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.Equal(new[] { 4.0, 7.0 }, notebook.Values);
            // ProgressChanged handlers may still be running after completion, so the test waits up
            // to 5 seconds for all three reports.
            SpinWait.SpinUntil(() => { lock (progress) return progress.Count == 3; }, 5000);
            // Without a synchronization context the reports arrive on pool threads, in any order.
            lock (progress)
                Assert.Equal(new (int, object)[] { (0, ""), (50, "Scaled"), (100, "Shifted") }, progress.OrderBy(p => p.Item1));
        }

        [Fact]
        public void SavedParametersComeBackOnSetParameters()
        {
            var routine = new ScaleAndShift();
            var scaler = (Scaler)routine.Scale.ProcessingSteps[1];
            scaler.Factor = 2.5;
            scaler.Rounding = Rounding.Floor;
            routine.Scale.SelectedProcessingStep = scaler;
            routine.Shift.SelectedProcessingStep = routine.Shift.ProcessingSteps[0];
            ((Shifter)routine.Shift.SelectedProcessingStep).Offset = -4;

            var stream = new MemoryStream();
            new XmlSerializer().Serialize(stream, new PersistedProcessingRoutine(routine));
            // The stream is rewound so it is read from the start.
            stream.Position = 0;
            var saved = new XmlSerializer().Deserialize<PersistedProcessingRoutine>(stream);

            var restored = new ScaleAndShift();
            // A fresh routine starts with the defaults, Shifter in Scale and nothing in Shift, so
            // the checks below show SetParameters changing both.
            Assert.IsType<Shifter>(restored.Scale.SelectedProcessingStep);
            Assert.Null(restored.Shift.SelectedProcessingStep);
            // Selects the saved step type in each selector and restores its values.
            restored.SetParameters(saved);

            var restoredScaler = Assert.IsType<Scaler>(restored.Scale.SelectedProcessingStep);
            Assert.Equal(2.5, restoredScaler.Factor);
            Assert.Equal(Rounding.Floor, restoredScaler.Rounding);
            Assert.Equal(-4, Assert.IsType<Shifter>(restored.Shift.SelectedProcessingStep).Offset);
            // The saved TypeId matches the routine's TypeId.
            Assert.Equal("test-scale-and-shift", saved.TypeId);
        }
    }
}
