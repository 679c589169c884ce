using Lanrilin.Magma.Playout.Core.ComponentModel;

// The desk's factory registers this plug-in's [Component] classes (AnchorPlugin).
[assembly: AutoRegisterComponents(true)]
