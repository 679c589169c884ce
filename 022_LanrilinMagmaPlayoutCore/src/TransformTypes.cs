/*
 * Kinds of transform, XSL, JS, Normal and SinglePage, numbered 0 to 3.
 */
namespace Lanrilin.Magma.Playout.Core
{
    public enum TransformTypes
    {
        XSL = 0,
        JS = 1,
        Normal = 2,
        SinglePage = 3
    }
}
