/*
 * Contract for a preview plugin that supplies a service name, a WPF Grid and an options toggle.
 */
using System;
using System.Windows.Controls;
using Lanrilin.Magma.Playout.Core;

namespace Lanrilin.Magma.Playout.Core.Plugins
{
    public interface IWpfPreview
    {
        String ServiceName();
        Grid GetWPFComponent();
        void ToggleOptions();
        
    }
}
