/*
 * Reads the Football API base address and credentials from configuration once, at construction.
 * Get then downloads text from a path relative to that address.
 */
using System;
using System.Net.Http;
using Lanrilin.Magma.Playout.Core.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanrilin.Magma.Football.Navigation.Core
{
    public class DataApi
    {
        public string Api { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DataApi(IApplicationContext context)
        {
            // The null-conditional read leaves a property null when its key is missing instead of
            // throwing.
            Api = context.Config.Get("Football/api")?.Value;
            Username = context.Config.Get("Football/username")?.Value;
            Password = context.Config.Get("Football/password")?.Value;
        }
        public async System.Threading.Tasks.Task<string> Get(string url)
        {
            using (var client = new HttpClient())
            {
                // Basic authentication is added only when both the username and password are
                // non-empty. The header value is "user:password" as ASCII bytes in Base64.
                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                {
                    var bytes = System.Text.Encoding.ASCII.GetBytes(Username + ":" + Password);
                    client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(bytes));
                }
                
                // The base address and the path are joined by plain string concatenation, so
                // exactly one of them must supply the separating slash.
                return await client.GetStringAsync(Api + url); 
            }
        }
    }
}
