/*
 * Two workflow modes, with FIRM as the zero and default value.
 */
namespace Lanrilin.Magma.Playout.Core.Helpers
{    
    public enum ProductionWorkflowMode
    {
        FIRM = 0,
        FLEXY = 1
    }    
}
