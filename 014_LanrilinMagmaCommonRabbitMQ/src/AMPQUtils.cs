using System.Collections.Generic;
using System;

namespace Lanrilin.Magma.Common.RabbitMQ
{
    public static class AMPQUtils
    {
        private static readonly char[] _keyValueSeparators = new char[] { '=' };

        public static void SplitConnectionString(ref Dictionary<string, string> outDictionary, string connectionString, char[] separators, 
            string protocolDelimiter = "ampq://")
        {
            // Any missing input, or a string without the expected prefix, returns silently and
            // leaves the dictionary untouched.
            if ( string.IsNullOrEmpty(connectionString) ||
                outDictionary == null ||
                separators == null || separators.Length == 0
                )
                return;
            if (!connectionString.StartsWith(protocolDelimiter))
                return;

            string[] splits = connectionString.Substring(protocolDelimiter.Length).Split(separators);
            if (splits == null || splits.Length == 0)
                return;

            foreach(string split in splits)
            {
                // Splits at the first '=' only, so values may contain '='; for example, "k==v"
                // gives key "k" and value "=v". Pieces without '=' are ignored, and a repeated key
                // keeps its last value.
                string[] kv = split.Split(_keyValueSeparators, 2);
                if (kv != null && kv.Length >= 2)
                {
                    if (outDictionary.ContainsKey(kv[0]))
                        outDictionary[kv[0]] = kv[1];
                    else
                        outDictionary.Add(kv[0], kv[1]);
                }
            }
        }
    }
}
