using System.Runtime.CompilerServices;
using Lanrilin.Magma.Playout.Core.ComponentModel;

// The desk's factory registers this plug-in's [Component] classes (navigation, scripting extension, command override).
[assembly: AutoRegisterComponents(true)]
[assembly: InternalsVisibleTo("Lanrilin.Tests")]
