/*
 * Wraps Array.ConvertAll, converting each element of the input array into a new output array with
 * the given converter.
 */
using System;

namespace Lanrilin.Framework.ISC.Core
{
    public static class ArrayHelper
    {
        public static TOutput[] ConvertAll<TInput, TOutput>(TInput[]array, Converter<TInput,TOutput> converter)
        {
            return Array.ConvertAll(array, converter);
        }
    }
}
