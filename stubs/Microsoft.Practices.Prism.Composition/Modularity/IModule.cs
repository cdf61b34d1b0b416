// Stands in for the outside library Prism 5 Composition (Microsoft.Practices.Prism.Modularity):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.Modularity
{
    /// <summary>
    /// A module: the bootstrapper calls <see cref="Initialize"/> once, after the shell is made.
    /// </summary>
    public interface IModule
    {
        void Initialize();
    }
}
