/*
 * Composes the shell headlessly and checks which modules, experiment types and routines the
 * composition yields. HeadlessBootstrapper reuses the shell's bootstrapper but rebuilds its
 * catalogs type by type, so types that fail to load under Mono are dropped. It also skips
 * initializing WPF-based modules and creates no window. One test compiles small modules at run
 * time into an application folder and component version folders, then records which modules
 * publish their name when initialized. The other composes the built shell's own folder, saves and
 * reopens a project holding one experiment per family, and checks that each experiment is
 * compatible with its family's routine.
 */
namespace SelvaTor.Tests.Shell
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using Microsoft.CSharp;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.ServiceLocation;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing.Views;
    using Xunit;

    public class CompositionTests
    {
        /// <summary>
        /// Runs once before any test of this class uses it, so the called setup comes before every
        /// composition below.
        /// </summary>
        static CompositionTests()
        {
            SelvaTor.Tests.ObriRia.MolecularViewerTests.LetColorLoad();
        }

        /// <summary>
        /// The shell's composition without its window and its WPF region adapters.
        /// </summary>
        private sealed class HeadlessBootstrapper : SelvaTor.Bootstrapper
        {
            /// <summary>
            /// The folder and component list passed to AddModuleCatalogs while catalogs are
            /// configured.
            /// </summary>
            private readonly string _applicationFolder;
            private readonly IEnumerable<ComponentInfo> _components;

            public HeadlessBootstrapper(string applicationFolder, IEnumerable<ComponentInfo> components)
            {
                _applicationFolder = applicationFolder;
                _components = components;
            }

            /// <summary>
            /// Every string published on OutputEvent after the container is configured; the
            /// compiled test modules publish their own name from Initialize, so this shows which of
            /// them ran.
            /// </summary>
            public readonly List<string> Initialized = new List<string>();

            /// <summary>
            /// Resolved from the container on each access, so it is only usable after Run has built
            /// the container.
            /// </summary>
            public IDocumentManager DocumentManager => Container.GetExportedValue<IDocumentManager>();

            public T Export<T>() => Container.GetExportedValue<T>();

            /// <summary>
            /// The shell's catalogs as the bootstrapper makes them; WPF is not in Mono, so each of
            /// their assemblies gives the parts of the types that load here.
            /// </summary>
            protected override void ConfigureAggregateCatalog()
            {
                // The local catalog only gathers what the shell would load: the bootstrapper's
                // assembly plus what AddModuleCatalogs adds for the folder and components. It is
                // not added to the container itself; its assemblies are read back out and re-added
                // type by type.
                var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(SelvaTor.Bootstrapper).Assembly));
                AddModuleCatalogs(catalog, _applicationFolder, _components);
                // Only assembly and directory catalogs are read; each file a directory catalog
                // loaded is loaded again through Assembly.LoadFrom to reach its types.
                var assemblies = catalog.Catalogs.OfType<AssemblyCatalog>().Select(c => c.Assembly)
                    .Concat(catalog.Catalogs.OfType<DirectoryCatalog>().SelectMany(c => c.LoadedFiles).Select(System.Reflection.Assembly.LoadFrom));
                foreach (var assembly in assemblies)
                {
                    Type[] types;
                    // When some types fail to load, ReflectionTypeLoadException still carries the
                    // type array with nulls in their place, and the non-null rest are kept.
                    try { types = assembly.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    // Each assembly becomes one TypeCatalog of the types whose parts could be
                    // read, added to the bootstrapper's own AggregateCatalog.
                    AggregateCatalog.Catalogs.Add(new TypeCatalog(types.Where(Loads)));
                }
            }

            private static bool Loads(Type type)
            {
                try
                {
                    // Counting every part's export and import definitions makes MEF reflect over
                    // the type and what it references; a sum of counts cannot be negative, so the
                    // comparison just turns a completed read into true.
                    return new TypeCatalog(type).Parts.Sum(part => part.ExportDefinitions.Count() + part.ImportDefinitions.Count()) >= 0;
                }
                catch (Exception e) when (e is TypeLoadException || e is FileNotFoundException)
                {
                    // A type whose dependency cannot be found or loaded is left out; any other
                    // exception still propagates.
                    return false;
                }
            }

            protected override void ConfigureContainer()
            {
                // The event aggregator can only be resolved after the base has configured the
                // container. The subscription must exist before modules are initialized, or their
                // output would be missed.
                base.ConfigureContainer();
                // PublisherThread runs Add synchronously as a module publishes, true keeps a
                // strong reference to the delegate so the subscription is not dropped, and null
                // means no filter.
                Container.GetExportedValue<IEventAggregator>().GetEvent<OutputEvent>().Subscribe(Initialized.Add, ThreadOption.PublisherThread, true, null);
            }

            /// <summary>
            /// The modules of assemblies built on WPF do not start under Mono; the others do.
            /// </summary>
            protected override void InitializeModules()
            {
                // The container creates every exported module. Initialize is skipped when the
                // module's assembly references an assembly whose name starts with Presentation, as
                // WPF's assemblies do.
                foreach (var module in Container.GetExportedValues<Microsoft.Practices.Prism.Modularity.IModule>())
                {
                    if (!module.GetType().Assembly.GetReferencedAssemblies().Any(name => name.Name.StartsWith("Presentation")))
                        module.Initialize();
                }
            }

            protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
            {
                // Uses the container's exported mappings as they are, registering no adapters
                // here.
                return Container.GetExportedValue<RegionAdapterMappings>();
            }

            protected override DependencyObject CreateShell()
            {
                // No shell window is created.
                return null;
            }
        }

        /// <summary>
        /// Compiles an assembly into <paramref name="folder"/> with a module that reports its name on
        /// the output when it is initialized, and an experiment type of that name.
        /// </summary>
        private static void WriteModule(string folder, string name)
        {
            // Missing parent folders are created too, so nested Versions folders need no separate
            // step.
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, name + ".dll") };
            parameters.ReferencedAssemblies.Add("System.ComponentModel.Composition.dll");
            parameters.ReferencedAssemblies.Add("System.Runtime.Serialization.dll");
            // The compiler needs each reference by file location; these four types give the
            // assemblies holding Module, the event aggregator, the module export attribute and
            // IModule.
            foreach (var type in new[] { typeof(Module), typeof(IEventAggregator), typeof(Microsoft.Practices.Prism.MefExtensions.Modularity.ModuleExportAttribute), typeof(Microsoft.Practices.Prism.Modularity.IModule) })
            {
                parameters.ReferencedAssemblies.Add(type.Assembly.Location);
            }

            // The source holds two classes. One is a module exported under its own type, whose
            // Initialize publishes the name on OutputEvent. The other is an IExperimentType export
            // whose Name is the same string, with Tags and Open returning null, enough for the
            // type to be listed.
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[Microsoft.Practices.Prism.MefExtensions.Modularity.ModuleExport(typeof(" + name + "))] " +
                "public class " + name + " : SelvaTor.Core.Module { public override void Initialize() { " +
                "EventAggregator.GetEvent<SelvaTor.Core.Events.OutputEvent>().Publish(\"" + name + "\"); } } " +
                "[System.ComponentModel.Composition.Export(typeof(SelvaTor.Core.Domain.IExperimentType))] " +
                "public class " + name + "Type : SelvaTor.Core.Domain.IExperimentType { public string Name => \"" + name + "\"; " +
                "public System.Collections.Generic.IList<SelvaTor.Core.Domain.Tag> Tags => null; " +
                "public SelvaTor.Core.Domain.ExperimentBase Open(string path, SelvaTor.Core.Domain.ProjectBase project) => null; }");
            // Compiler errors are joined into the assertion message, so a failed build shows why.
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
        }

        [Fact]
        public void ModulesBesideTheShellAndInEnabledComponentsAreInitialized()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                WriteModule(Path.Combine(root, "app"), "ApplicationModule");
                // Enabled has modules for versions 1.2 and 1.1; with CurrentVersion 1.2 only
                // EnabledModule is expected to run, while Disabled (Enabled false) and Unsigned
                // (Error set) are expected to contribute nothing.
                WriteModule(Path.Combine(root, "enabled", "Versions", "1.2"), "EnabledModule");
                WriteModule(Path.Combine(root, "enabled", "Versions", "1.1"), "OldVersionModule");
                WriteModule(Path.Combine(root, "disabled", "Versions", "1.0"), "DisabledModule");
                WriteModule(Path.Combine(root, "unsigned", "Versions", "1.0"), "UnsignedModule");
                var components = new[]
                {
                    new ComponentInfo { Name = "Enabled", Location = Path.Combine(root, "enabled"), CurrentVersion = new Version(1, 2) },
                    new ComponentInfo { Name = "Disabled", Location = Path.Combine(root, "disabled"), CurrentVersion = new Version(1, 0), Enabled = false },
                    new ComponentInfo { Name = "Unsigned", Location = Path.Combine(root, "unsigned"), CurrentVersion = new Version(1, 0), Error = "The component is not signed." }
                };

                var bootstrapper = new HeadlessBootstrapper(Path.Combine(root, "app"), components);
                bootstrapper.Run();

                // Names are sorted because initialization order is not under test; the same two
                // names are expected as experiment types, so module and type export come from the
                // same loaded assemblies.
                Assert.Equal(new[] { "ApplicationModule", "EnabledModule" }, bootstrapper.Initialized.OrderBy(n => n));
                var documentManager = Assert.IsType<DocumentManager>(bootstrapper.DocumentManager);
                Assert.Equal(new[] { "ApplicationModule", "EnabledModule" }, documentManager.ExperimentTypes.Select(t => t.Name).OrderBy(n => n));
            }
            finally
            {
                // The recursive delete removes the whole temp tree even after a failed assertion.
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// One row per family: an experiment made with the family's constructor and the experiment
        /// type the shell exports for it, the class it reopens as and a routine that suits it.
        /// </summary>
        private static readonly (Func<ProjectBase, IEnumerable<IExperimentType>, ExperimentBase> Make, Type Class, string RoutineTypeId)[] Families =
        {
            ((project, types) => new CLApp.Core.Domain.Experiment("cl", project, types.OfType<CLApp.Core.Domain.CLExperimentType>().Single()), typeof(CLApp.Core.Domain.Experiment), CLApp.Processing.CLDefaultProcessingRoutine.StaticTypeId),
            ((project, types) => new HXApp.Core.Domain.Experiment("hx", project, types.OfType<HXApp.Core.Domain.HXExperimentType>().Single()), typeof(HXApp.Core.Domain.Experiment), HXApp.Processing.PeptideHXMSRoutine.StaticTypeId),
            ((project, types) => new global::CrossLink.Core.Domain.Experiment("crosslink", project, types.OfType<global::CrossLink.Core.Domain.CrossLinkExperimentType>().Single()), typeof(global::CrossLink.Core.Domain.Experiment), global::CrossLink.Processing.CrossLinkSearchRoutine.StaticTypeId),
            ((project, types) => new OpenDIA.Core.Domain.Experiment("dia", project, types.OfType<OpenDIA.Core.Domain.OpenDIAExperimentType>().Single()), typeof(OpenDIA.Core.Domain.Experiment), OpenDIA.Processing.Routines.OpenDIARoutine.StaticTypeId),
            ((project, types) => new global::Proteomics.Core.Domain.Experiment("proteomics", project, types.OfType<global::Proteomics.Core.Domain.ProteomicsExperimentType>().Single()), typeof(global::Proteomics.Core.Domain.Experiment), "TransitionGroupIdentificationRoutine"),
        };

        /// <summary>
        /// Through the shell's composition over the shell's folder, a project saved and opened again
        /// from the shell holds each family's experiment, which can be processed with its routines.
        /// </summary>
        [Fact]
        public void SavedProjectReopensWithEachFamilysExperimentReadyForItsRoutines()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var testFolder = Path.GetDirectoryName(typeof(CompositionTests).Assembly.Location);
            // The shell's build output is found from the test assembly's folder: three levels up,
            // then 018_SelvaTor/bin and a folder named like the test's own last folder. No
            // components are passed, so only that folder's modules are composed.
            var bootstrapper = new HeadlessBootstrapper(Path.Combine(testFolder, "..", "..", "..", "018_SelvaTor", "bin", Path.GetFileName(testFolder)), new ComponentInfo[0]);
            bootstrapper.Run();
            var documentManager = Assert.IsType<DocumentManager>(bootstrapper.DocumentManager);
            // Resolved from the same container, so its commands act on the composed services.
            var shell = bootstrapper.Export<ShellViewModel>();
            var path = Path.Combine(folder, "project" + ProjectBase.FileExtension);
            try
            {
                shell.NewProject(path);
                // Each family's Make picks its experiment type with Single, which throws unless
                // exactly one such type was exported.
                foreach (var family in Families)
                    documentManager.Project.Experiments.Add(family.Make(documentManager.Project, documentManager.ExperimentTypes));
                // Saving, closing and reopening through the shell's commands means the checks
                // below run on experiments read back from the file, not on the objects just added.
                shell.SaveProjectCommand.Execute();
                shell.CloseProjectCommand.Execute();
                shell.OpenProject(path);

                // Reopened experiments are expected in saved order and as each family's class; the
                // Zip below pairs families and experiments by position and relies on that order.
                Assert.Equal(Families.Select(family => family.Class), documentManager.Project.Experiments.Select(experiment => experiment.GetType()));
                Assert.True(shell.ProcessCommand.CanExecute());
                var locator = bootstrapper.Export<IServiceLocator>();
                foreach (var (family, experiment) in Families.Zip(documentManager.Project.Experiments, (family, experiment) => (family, experiment)))
                {
                    // The dialog lists routines under tags for the selected experiment; the first
                    // child whose TypeId matches the family's id is taken.
                    var dialog = new ProcessingDialogViewModel(documentManager.Project, locator) { SelectedExperiment = experiment };
                    var routine = dialog.Tags.SelectMany(tag => tag.Children).FirstOrDefault(item => item.ProcessingRoutine.TypeId == family.RoutineTypeId);
                    if (routine == null)
                    {
                        // The dialog lists active routines only (the CL routine is inactive as
                        // written); an inactive one is marked as the dialog marks the listed ones.
                        routine = new ProcessingRoutineViewModel(locator.GetAllInstances<IProcessingRoutine>().Single(item => item.TypeId == family.RoutineTypeId && !item.IsActive));
                        // Single with !IsActive demands exactly one inactive routine of that id.
                        // The TagViewModel is built only to run SetExperiment over the routine and
                        // is then dropped.
                        new TagViewModel(routine.Tags.First(), new[] { routine }).SetExperiment(experiment.ExperimentType);
                    }

                    // The experiment's name is the failure message, so a failing family is named.
                    Assert.True(routine.IsCompatible, experiment.Name);
                }
            }
            finally
            {
                // Only the project folder is removed; the shell's bin folder is left alone.
                Directory.Delete(folder, true);
            }
        }
    }
}
