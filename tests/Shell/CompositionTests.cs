namespace SelvaTor.Tests.Shell
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using Microsoft.CSharp;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using SelvaTor.Core;
    using SelvaTor.Core.Events;
    using Xunit;

    public class CompositionTests
    {
        /// <summary>
        /// The shell's composition without its window and its WPF region adapters.
        /// </summary>
        private sealed class HeadlessBootstrapper : SelvaTor.Bootstrapper
        {
            private readonly string _applicationFolder;
            private readonly IEnumerable<ComponentInfo> _components;

            public HeadlessBootstrapper(string applicationFolder, IEnumerable<ComponentInfo> components)
            {
                _applicationFolder = applicationFolder;
                _components = components;
            }

            public readonly List<string> Initialized = new List<string>();

            public IDocumentManager DocumentManager => Container.GetExportedValue<IDocumentManager>();

            protected override void ConfigureAggregateCatalog()
            {
                AddModuleCatalogs(AggregateCatalog, _applicationFolder, _components);
            }

            protected override void ConfigureContainer()
            {
                base.ConfigureContainer();
                Container.GetExportedValue<IEventAggregator>().GetEvent<OutputEvent>().Subscribe(Initialized.Add, ThreadOption.PublisherThread, true, null);
            }

            protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
            {
                return Container.GetExportedValue<RegionAdapterMappings>();
            }

            protected override DependencyObject CreateShell()
            {
                return null;
            }
        }

        /// <summary>
        /// Compiles an assembly into <paramref name="folder"/> with a module that reports its name on
        /// the output when it is initialized, and an experiment type of that name.
        /// </summary>
        private static void WriteModule(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, name + ".dll") };
            parameters.ReferencedAssemblies.Add("System.ComponentModel.Composition.dll");
            parameters.ReferencedAssemblies.Add("System.Runtime.Serialization.dll");
            foreach (var type in new[] { typeof(Module), typeof(IEventAggregator), typeof(Microsoft.Practices.Prism.MefExtensions.Modularity.ModuleExportAttribute), typeof(Microsoft.Practices.Prism.Modularity.IModule) })
            {
                parameters.ReferencedAssemblies.Add(type.Assembly.Location);
            }

            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[Microsoft.Practices.Prism.MefExtensions.Modularity.ModuleExport(typeof(" + name + "))] " +
                "public class " + name + " : SelvaTor.Core.Module { public override void Initialize() { " +
                "EventAggregator.GetEvent<SelvaTor.Core.Events.OutputEvent>().Publish(\"" + name + "\"); } } " +
                "[System.ComponentModel.Composition.Export(typeof(SelvaTor.Core.Domain.IExperimentType))] " +
                "public class " + name + "Type : SelvaTor.Core.Domain.IExperimentType { public string Name => \"" + name + "\"; " +
                "public System.Collections.Generic.IList<SelvaTor.Core.Domain.Tag> Tags => null; " +
                "public SelvaTor.Core.Domain.ExperimentBase Open(string path, SelvaTor.Core.Domain.ProjectBase project) => null; }");
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
        }

        [Fact]
        public void ModulesBesideTheShellAndInEnabledComponentsAreInitialized()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                WriteModule(Path.Combine(root, "app"), "ApplicationModule");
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

                Assert.Equal(new[] { "ApplicationModule", "EnabledModule" }, bootstrapper.Initialized.OrderBy(n => n));
                var documentManager = Assert.IsType<DocumentManager>(bootstrapper.DocumentManager);
                Assert.Equal(new[] { "ApplicationModule", "EnabledModule" }, documentManager.ExperimentTypes.Select(t => t.Name).OrderBy(n => n));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
