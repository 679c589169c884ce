using System.Runtime.CompilerServices;
using Lanrilin.Magma.Playout.Core.ComponentModel;

// The desk's factory registers EVSVideoPlayer ([Component]) from this assembly.
[assembly: AutoRegisterComponents(true)]
[assembly: InternalsVisibleTo("Lanrilin.Tests")]
