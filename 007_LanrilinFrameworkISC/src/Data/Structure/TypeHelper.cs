/*
 * Compares loosely typed values and supplies a string parser for each supported CLR type. Compare
 * orders values through IComparable, with nulls and non-comparable values first. QueryCompare adds
 * enum handling by converting both sides to long, and CheckComparison turns an Operator into a
 * test on the QueryCompare result. Parse returns a parser from a table that the static constructor
 * fills once, and enums use the int parser.
 */
using System;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public static class TypeHelper
    {
        public delegate object Parser(string value);

        public enum Operator
        {
            Equal,
            LesserThan,
            GreaterThan,
            LesserThanOrEqual,
            GreaterThanOrEqual,
            NotEqual
        }

        private static System.Collections.Generic.Dictionary<Type, TypeHelper.Parser> _parsers;
        static object syncObj;

        static TypeHelper()
        {
            syncObj = new object();

            // A static constructor runs once per type, so the lock and the null check only guard
            // that single run.
            lock (syncObj)
            {
                if (_parsers == null)
                {
                    _parsers = new System.Collections.Generic.Dictionary<Type, TypeHelper.Parser>();
                    _parsers[typeof(byte)] = new TypeHelper.Parser((string value) => { return byte.Parse(value); });
                    _parsers[typeof(bool)] = new TypeHelper.Parser((string value) => { return bool.Parse(value); });
                    _parsers[typeof(short)] = new TypeHelper.Parser((string value) => { return short.Parse(value); });
                    _parsers[typeof(int)] = new TypeHelper.Parser((string value) => { return int.Parse(value); });
                    _parsers[typeof(long)] = new TypeHelper.Parser((string value) => { return long.Parse(value); });
                    _parsers[typeof(float)] = new TypeHelper.Parser((string value) => { return float.Parse(value); });
                    _parsers[typeof(double)] = new TypeHelper.Parser((string value) => { return double.Parse(value); });
                    // Takes the first character, so an empty string throws.
                    _parsers[typeof(char)] = new TypeHelper.Parser((string value) => { return value[0]; });
                    _parsers[typeof(DateTime)] = new TypeHelper.Parser((string value) => { return DateTime.Parse(value); });
                    _parsers[typeof(string)] = new TypeHelper.Parser((string value) => { return value; });
                }
            }
        }

        public static int Compare(object o1, object o2)
        {
            var c1 = o1 as IComparable;
            var c2 = o2 as IComparable;
            // Values that are not IComparable count as null: if both are missing the result is 0,
            // and if only the left is missing it is -1. Otherwise c1.CompareTo(c2) decides, and it
            // throws ArgumentException for mismatched types such as int and long.
            if (c1 == null && c2 == null) return 0;
            if (c1 == null) return -1;
            if (c2 == null) return 1;

            return c1.CompareTo(c2);
        }

        internal static int QueryCompare(object o1, object o2)
        {
            IComparable c1 = o1 as IComparable;
            IComparable c2 = o2 as IComparable;

            // enum handling
            if (o1 != null && o2 != null && (o1.GetType().IsEnum || o2.GetType().IsEnum))
            {
                // Both sides are converted, so an enum compares with a plain number by its
                // underlying value; for example a member with value 2 against 3 gives -1.
                // Convert.ChangeType throws if the other side cannot become a long.
                c1 = Convert.ChangeType(o1, typeof(long)) as IComparable;
                c2 = Convert.ChangeType(o2, typeof(long)) as IComparable;
            }

            if (c1 == null && c2 == null) return 0;
            if (c1 == null) return -1;
            if (c2 == null) return 1;

            return c1.CompareTo(c2);
        }

        public static bool CheckComparison(object o1, Operator op, object o2)
        {
            switch (op)
            {
                case Operator.Equal: return QueryCompare(o1, o2) == 0;
                case Operator.GreaterThan: return QueryCompare(o1, o2) > 0;
                case Operator.GreaterThanOrEqual: return QueryCompare(o1, o2) >= 0;
                case Operator.LesserThan: return QueryCompare(o1, o2) < 0;
                case Operator.LesserThanOrEqual: return QueryCompare(o1, o2) <= 0;
                case Operator.NotEqual: return QueryCompare(o1, o2) != 0;
            }
            // An Operator value outside the six cases gives false.
            return false;
        }

        public static TypeHelper.Parser Parse(Type t)
        {
            // Enums share the int parser, so the parsed result is a boxed int, not the enum type.
            // A type without an entry throws KeyNotFoundException.
            if (t.IsEnum) return _parsers[typeof(int)];
            return _parsers[t];
        }
    }
}
