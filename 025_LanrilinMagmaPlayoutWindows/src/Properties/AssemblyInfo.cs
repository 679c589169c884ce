using System.Runtime.CompilerServices;

// The desk program (024) reads ApplicationLifecycle's Log and Config, calls PlayoutApplicationContext.ChangeUIMode
// and adds its theme items to the main window's generated m_menuView field.
[assembly: InternalsVisibleTo("Lanrilin.Magma.Playout.MagmaPlayout")]
