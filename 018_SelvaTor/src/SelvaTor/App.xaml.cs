using System.Windows;

namespace SelvaTor
{
    /// <summary>
    /// The program's start: the bootstrapper composes the parts, shows the shell and initializes
    /// the modules.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new Bootstrapper().Run();
        }
    }
}
