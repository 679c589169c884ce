using Lanrilin.Magma.Playout.Core.ComponentModel;

// The desk's factory registers this plug-in's [Component] classes only from an assembly marked so.
[assembly: AutoRegisterComponents(true)]
