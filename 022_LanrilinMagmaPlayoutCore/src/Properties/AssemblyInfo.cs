using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Helpers;

// The factory registers this assembly's [Component] classes, and Serialization knows its data contracts.
[assembly: AutoRegisterComponents(true)]
[assembly: AutoRegisterDataContracts(true)]
