/*
 * Represents one named enum member with an optional numeric value, ordered by value when both
 * sides have one and otherwise by the base comparison.
 */
namespace Lanrilin.Framework.ISC.Data.Types
{
    using Lanrilin.Framework.ISC.Core;

    using System;
	using Lanrilin.Framework.ISC.Messaging;

    public class EnumItem : BaseType
    {
        public long? Value
        {
            get;
            set;
        }

        public EnumItem(string identifier)
            : base(identifier, null)
        {
            this.Value = null;
        }

        public EnumItem(string identifier, long? value, Metadata meta)
            : base(identifier, meta)
        {
            this.Value = value;
        }

        /// <summary>
        /// It handles the value in a special way since it can be null.
        /// </summary>
        public long CompareTo(EnumItem item)
        {
            long ret = 0;

            // If either value is null, or the two values are equal, the base comparison decides.
            // For example, 3 vs 5 gives -1, while 3 vs null falls to the base result.
            if (Value.HasValue && item.Value.HasValue)
            {
                ret = Value.Value.CompareTo(item.Value.Value);
            }

            return ret == 0 ? base.CompareTo(item) : ret;
        }
    }
}
