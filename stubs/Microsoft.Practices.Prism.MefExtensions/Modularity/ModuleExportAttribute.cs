// Stands in for the outside library Prism 5 MefExtensions (Microsoft.Practices.Prism.MefExtensions.Modularity):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.MefExtensions.Modularity
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.Practices.Prism.Modularity;

    /// <summary>
    /// Exports a class as an <see cref="IModule"/>, so that <see cref="MefBootstrapper"/>
    /// initializes it. The module name (by default the type's name) and type go into the export's
    /// metadata.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleExportAttribute : ExportAttribute
    {
        public ModuleExportAttribute(Type moduleType)
            : this(moduleType?.Name, moduleType)
        {
        }

        public ModuleExportAttribute(string moduleName, Type moduleType)
            : base(typeof(IModule))
        {
            if (moduleType == null)
            {
                throw new ArgumentNullException(nameof(moduleType));
            }

            this.ModuleName = moduleName;
            this.ModuleType = moduleType;
        }

        public string ModuleName { get; }

        public Type ModuleType { get; }
    }
}
