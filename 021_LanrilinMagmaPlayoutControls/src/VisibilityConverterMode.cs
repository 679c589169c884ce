/*
 * Names the mappings a visibility converter can apply between bools, nulls, strings and
 * Visibility.
 */
namespace Lanrilin.Magma.Playout.Controls
{
    public enum VisibilityConverterMode
    {
        VisibleIfTrue, VisibleIfNotTrue, TrueIfVisible, TrueIfNotVisible, VisibleIfNull, VisibleIfNotNull,
        VisibleIfEmptyString, VisibleIfNotEmptyString, VisibleIfNotVisible
    }
}
