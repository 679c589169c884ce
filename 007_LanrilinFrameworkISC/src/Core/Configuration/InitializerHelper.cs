/*
 * Resolves $TYPE:NAME:DEFAULT$ placeholders in configuration values against environment variables,
 * appSettings or a parameter dictionary. It also exposes process facts: machine name, process id,
 * main module path, and an assembly or web-site identifier.
 */
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    using System;
    using System.Text.RegularExpressions;
    using Lanrilin.Framework.Configuration;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Configuration; 
    using Lanrilin.Framework.ISC.Core.Host;

    using System.Web;
    
    internal static class InitializerHelper
    {
        /// <summary>
        /// Type, name and default must each be \w+, so a default containing spaces, dots or slashes
        /// is not recognized and the token stays as literal text.
        /// </summary>
        static Regex lookupExp = new Regex(@"\$(?<type>\w+):(?<value>\w+)(:(?<default>\w+))?\$", RegexOptions.Singleline);

        /// <summary>
        /// Type names are case-sensitive, and any other type throws ConfigurationException. For
        /// PAR, parameters must not be null. A missing key yields null, just like a missing
        /// variable or app setting.
        /// </summary>
        internal static string ResolveLookup(string type, string variable, Dictionary<string, string> parameters)
        {
            switch (type)
            {
                case "ENV":
                    {
                        return Environment.GetEnvironmentVariable(variable);
                    }
                case "APP":
                    {
                        return ConfigurationManager.AppSettings.Get(variable);
                    }
                case "PAR":
                    {
                        string value = null;
                        parameters.TryGetValue(variable, out value);
                        return value;
                    }
                default:
                    {
                        throw new ConfigurationException("Incorrect lookup declaration {0}:{1}", type, variable);
                    }
            }
        }

        //  Find environment variables
        //    $ENV:NAME:DEFAULT$
        //  Find app settings value
        //    $APP:NAME:DEFAULT$
        //  Find parameters
        //    $PAR:NAME:DEFAULT$
        internal static string ResolveValue(string value, Dictionary<string, string> parameters)
        {
            var result = value;
            var matches = lookupExp.Matches(value);

            // Only the first token is replaced; in "$PAR:A$-$PAR:B$", "$PAR:B$" is left in place.
            if (matches.Count > 0)
            {
                var m = matches[0];
                var lookup = ResolveLookup(m.Groups["type"].Value, m.Groups["value"].Value, parameters);                
                var defLookup = m.Groups["default"].Value;                
                // A null lookup takes the default text. With no default the group value is empty,
                // so a missing value just removes the token. For example,
                // "host=$ENV:HOSTNAME:local$" with HOSTNAME unset becomes "host=local".
                lookup = lookup == null && defLookup != null ? defLookup : lookup;

                result = value.Substring(0, m.Index) + lookup + value.Substring(m.Index + m.Length);
            }

            return result;
        }

        internal static string MachineName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        internal static int ProcessId
        {
            get
            {
                return Process.GetCurrentProcess().Id;
            }
        }

        internal static string ModuleName
        {
            get
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            }
            
        }
        internal static string AssemblyName
        {
            get
            {
                // Under a web host, the site root is mapped to its physical path through the
                // current HTTP context, with slashes and backslashes turned into underscores.
                // Otherwise the executing assembly's file location is used.
                if (Hosting.Type == HostType.WebApp)
                    return HttpContext.Current.Server.MapPath("/").Replace("/","_").Replace("\\","_");
                
                return Assembly.GetExecutingAssembly().Location;
            }

        }
    }
}
