using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SelvaTor.Tests")]
