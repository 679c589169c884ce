using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Lanrilin.Tests")]
