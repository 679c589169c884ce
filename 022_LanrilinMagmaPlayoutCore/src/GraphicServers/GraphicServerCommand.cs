/*
 * Commands addressed to a graphic server, with fixed values 0 to 21. The Editor-prefixed members
 * parallel Clear, Play, Continue and Stop and add EditorClearAll.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers
{
    public enum GraphicServerCommand
    {
        Clear = 0,
        ClearBack = 1,
        Play = 2,
        Continue = 3,
        Stop = 4,
        StopEngineLayer = 5,
        Status = 6,
        StatusPreview = 7,
        Custom = 8,
        LoadBackground = 9,
        Background = 10,
        ClearBackground = 11,
        SnapImage = 12,
        SetLanguage = 13,
        EditorClear = 14,
        EditorPlay = 15,
        EditorContinue = 16,
        EditorStop = 17,
        EditorClearAll = 18,
        ClearAll = 19,
        PlayNext = 20,
        Cut = 21
    }
}
