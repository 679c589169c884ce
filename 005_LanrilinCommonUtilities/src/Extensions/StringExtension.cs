/*
 * String helpers that turn text into readable output, streams and deserialized XML objects.
 * ToGfxMessage falls back to ToLiteral when splitting fails, and ParseXML reads its input through
 * ToStream.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using System.Xml;
using System.Xml.Serialization;

using Lanrilin.Common.Logging;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class StringExtension
    {
        public static string ToGfxMessage(this string input)
        {
            try
            {
                var writer = new StringBuilder();
                // Splits on NUL characters and puts each non-blank piece on its own line, so
                // "A\0\0B" becomes "A" and "B", each followed by a newline.
                Regex.Split(input, "\0")
                    .Where(i => !string.IsNullOrWhiteSpace(i))
                    .ToList()
                    .ForEach(i =>
                    {
                        writer.AppendLine(i);
                    });

                return writer.ToString();

            }
            catch (Exception e)
            {
                Log.Warning(e, "Utilities.ToGfxMessage Failure");
                return input.ToLiteral();
            }
        }
        public static string ToLiteral(this string input)
        {
            using (var writer = new StringWriter())
            {
                using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    // The C# code provider renders the text as a quoted string literal with escape
                    // sequences, so a tab shows as \t and control characters become visible.
                    provider.GenerateCodeFromExpression(new CodePrimitiveExpression(input), writer, null);
                    return writer.ToString();
                }
            }
        }

        /// <summary>
        /// converte una stringa in Stream
        /// </summary>
        public static Stream ToStream(this string @this)
        {
            var stream = new MemoryStream();
            // The writer is not disposed, because disposing it would also close the returned
            // stream. Flush moves its buffer into the stream, and the position is rewound so
            // readers start at the first byte.
            var writer = new StreamWriter(stream);
            writer.Write(@this);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        /// <summary>
        /// converte una stringa XML in un oggetto che corrisponde all'xml
        /// </summary>
        public static T ParseXML<T>(this string @this) where T : class
        {
            // Trimming removes leading whitespace, which would make a following XML declaration
            // invalid.
            var reader = XmlReader.Create(@this
                .Trim()
                .ToStream(), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Document });

            return new XmlSerializer(typeof(T))
                .Deserialize(reader) as T;
        }
    }
}
