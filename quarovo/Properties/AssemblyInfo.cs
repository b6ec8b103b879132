using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("quarovo.Tests")]
