/*
 * A named ISC type that carries a metadata dictionary. Its default signature is the sum of the
 * name's character codes, so "AB" gives 65 + 66 = 131, and any anagram gives the same value.
 * BaseType's comparison looks only at the metadata, never at the name, and yields 0 when equal and
 * 1 otherwise.
 */
using System;

namespace Lanrilin.Framework.ISC.Data.Types
{
	/// <summary>
	/// Root class of all ISC managed data types
	/// </summary>
	public class BaseType : IComparable<BaseType>, IComparable
	{
		public string Name { get; internal set; }
		
		public Metadata Meta 
		{
			get { return _meta; }
			set 
			{
				// Assigning null empties the current metadata. Any other value is cloned, so the
				// caller's object is not shared.
				if (value == null)
					_meta.Clear();
				else
					_meta = (Metadata)value.Clone();
			}
		}

		Metadata _meta = null;

		internal BaseType()
		{ }

		public BaseType(string identifier)
		{
			this.Name = identifier;
			this._meta = new Metadata();
		}

		public BaseType(string identifier, Metadata meta)
		{
			this.Name = identifier;
			this.Meta = (meta == null) ? new Metadata() : meta;
		}

		protected virtual int GetSignature()
		{
			int signature = 0;
			for (int i = 0, i_max = Name.Length; i < i_max; i++)
				signature += Name[i];
			return signature;
		}

		public virtual int Signature { get { return GetSignature(); } }

		public int CompareTo(BaseType other)
		{
			if (_meta == null && other._meta == null)
				return 0;
			if (_meta == null || other._meta == null) 
				return 1;
			if (!(_meta.Keys.Count == other._meta.Keys.Count))
				return 1;
			foreach (string k in _meta.Keys)
				if (!(_meta[k] == other._meta[k]))
					return 1;
			return 0;

		}

		public virtual int CompareTo(Object obj)
		{
			BaseType other = (obj as BaseType);
            if (other == null)
                throw new ArgumentException("Incompatible types to compare", "other");
			return CompareTo(other);
		}
	}
}
