/*
 * Maps each metadata key to a list of string values. SetMeta appends rather than replaces, GetMeta
 * returns only the first value, and lookups of an absent key return null. Clone copies every list,
 * so the copy can change independently.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Types
{
	public class Metadata : Dictionary<string, List<string>>, ICloneable
	{
		public string[] ClearMeta(string key)
		{ 
			string[] values = GetAllMeta(key);
			// Returns the removed values, or null when the key was absent.
			if (this.Remove(key))
				return values;
			return null;
		}

		public string GetMeta(string key)
		{
			List<string> meta;
			if (TryGetValue(key, out meta))
				return (meta.Count == 0) ? null : meta[0];
			return null;
		}

		public string[] GetAllMeta(string key)
		{
			List<string> meta;
			if (TryGetValue(key, out meta))
				return meta.ToArray();
			return null;
		}

		public void SetMeta(string key, params string[] values)
		{
			if (!ContainsKey(key))
				this[key] = new List<string>();
			foreach (string value in values)
				this[key].Add(value);
		}

        /// <summary>
        /// Deep copy of the Metadata
        /// </summary>
		public object Clone()
		{
			Metadata meta = new Metadata();
			foreach (KeyValuePair<string, List<string>> metas in this)
			{
				meta[metas.Key] = new List<string>();
				foreach (String str in metas.Value)
					meta[metas.Key].Add(str);
			}
			return meta;
		}
	}
}
