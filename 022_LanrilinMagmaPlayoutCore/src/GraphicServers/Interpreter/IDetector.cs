/*
 * Maps a token word to an enum value, TryParse-style. It returns false when the word is not
 * recognised.
 */
namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter
{
    using System;

    interface IDetector<T> where T : struct, Enum
    {
        bool TryDetect(string tokenWord, out T value);
    }
}
