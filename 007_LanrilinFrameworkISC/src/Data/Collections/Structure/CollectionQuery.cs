/*
 * Turns a text query of the form WHERE predicates ORDER BY fields LIMIT first,last into a list of
 * Predicate, an array of ResultOrder and a ResultLimit, and carries them in serialized form for
 * remote queries. A freshly parsed query has Checked false, and its predicate values are still
 * text. CheckQueryConsistency then picks a key of a CollectionDefinition that covers every
 * predicate field, converts each value to its field's type, checks the ORDER BY fields and sets
 * Checked. Serialize writes count-prefixed predicates and orders, then the limit and Checked, and
 * Deserialize reads that layout back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    // classe utilizzata per interrogazioni su Broker in grado di applicare filtri ed estrazioni da una collection
    // la stringa di definizione del filtro è una stringa rappresentative una sorta di SQL minimale, di fatto "where" o "order" rappresentano delle query sulle chiavi da applicare ai dati effettivi
    // per chiarimenti o documentazioni vedere chiamanti

    public class CollectionQuery : ICloneable, ISerializable
    {
        /// <summary>
        /// All three keywords are required, in this order and in upper case. Each group takes the
        /// text up to the next keyword, trailing blanks included, and limit takes the rest: "WHERE
        /// id == 5 ORDER BY id DESC LIMIT 0,10" gives where "id == 5 ", orderby "id DESC " and
        /// limit "0,10". "WHERE id == 5 ORDER BY LIMIT 0,10" leaves orderby empty.
        /// </summary>
        private static Regex queryExp = new Regex(@"\s*WHERE\s+(?<where>.*)\s*ORDER BY\s+(?<orderby>.*)\s*LIMIT\s+(?<limit>.*)", RegexOptions.Singleline);

        public List<Predicate> Predicates { get; set; }
        public ResultOrder[] Orders { get; set; }
        public ResultLimit Limit { get; set; }
        /// <summary>
        /// True for an empty query from the default constructor, false after parsing, and true
        /// again once CheckQueryConsistency succeeds; Serialize and Deserialize carry it across.
        /// </summary>
        public bool Checked { get; private set; }

        public CollectionQuery()
        {
            Checked = true;
            Predicates = new List<Predicate>();
        }

        public CollectionQuery(string query)
        {
            string where, orderby, limit;
            GetQueryParts(query, out where, out orderby, out limit);

            Predicates = Predicate.Create(where);
            Orders = ResultOrder.Create(orderby);
            Limit = ResultLimit.Create(limit);

            Checked = false;
        }

        /// <summary>
        /// Anything other than exactly one match throws, so text missing a keyword or putting the
        /// keywords out of order is rejected.
        /// </summary>
        private static void GetQueryParts(string query, out string where, out string orderby, out string limit)
        {
            MatchCollection matches = queryExp.Matches(query);
            if (matches.Count != 1)
                throw new CollectionOperationException("Query", "Invalid query {0}", query);
            where = matches[0].Groups["where"].Value;
            orderby = matches[0].Groups["orderby"].Value;
            limit = matches[0].Groups["limit"].Value;
        }

        public static CollectionQuery Create(string query)
        {
            string where, orderby, limit;
            GetQueryParts(query, out where, out orderby, out limit);

            CollectionQuery q = new CollectionQuery();
            q.Predicates = Predicate.Create(where);
            q.Orders = ResultOrder.Create(orderby);
            q.Limit = ResultLimit.Create(limit);
            q.Checked = false;

            return q;
        }

        /// <summary>
        /// Tries the primary key first, then the indexes in dictionary enumeration order, and
        /// returns the first key whose segments name every predicate field in any position; null
        /// means no key qualifies. With predicates on a and b, primary key (a) and index (b, a, c),
        /// the index is returned. An empty predicate list accepts the first candidate, the primary
        /// key.
        /// </summary>
        public static KeyDefinition GetQueryKeyDefinition(CollectionDefinition definition, CollectionQuery query)
        {
            List<KeyDefinition> keys = new List<KeyDefinition>();
            keys.Add(definition.PrimaryKey);
            keys.AddRange(definition.Indexes.Values);

            foreach (KeyDefinition key in keys)
                if (query.Predicates.All(p => key.Segments.Exists(s => s.Field.Name == p.Field)))
                    return key;

            return null;
        }

        /// <summary>
        /// Rejects queries whose predicates no single key covers, then types the predicate values
        /// and checks that every ORDER BY field exists in the definition; ORDER BY fields need not
        /// belong to the key.
        /// </summary>
        public static void CheckQueryConsistency(CollectionDefinition definition, CollectionQuery query)
        {
            KeyDefinition key = GetQueryKeyDefinition(definition, query);
            if (key == null)
                throw new CollectionOperationException("Query", "Queries are allowed only on key fields");

            for (int i = 0, len = query.Predicates.Count; i < len; i++)
            {
                Predicate w = query.Predicates[i];
                // TypeHelper.Parse returns a parser for the field's type. The cast needs Value to
                // still be the text left by Predicate.Create, and the parser's result then
                // replaces it.
                w.Value = TypeHelper.Parse(definition.Fields[w.Field].Type)((string)w.Value);
            }

            foreach (ResultOrder ob in query.Orders)
                if (!definition.Fields.ContainsKey(ob.Field))
                    throw new CollectionOperationException("Query", "Unknown field {0} specified in order by clause", ob.Field);

            // Reached only when nothing above threw; after an exception Checked keeps its old
            // value, while predicates handled before the failure already hold converted values.
            query.Checked = true;
        }

        /// <summary>
        /// A count below zero or above the number of bytes left after it is rejected before a list
        /// or array of that size is allocated.
        /// </summary>
        public void Deserialize(byte[] stream)
        {
            int offset = 0;

            int len = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            if (len < 0 || len > stream.Length - offset)
                throw new ISCException("Invalid predicates count in serialized query");
            Predicates = new List<Predicate>(len);
            for (int i = 0; i < len; i++)
                Predicates.Add(ISCContext.Serializer.Deserialize<Predicate>(stream, new Predicate(), ref offset));

            int olen = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            if (olen < 0 || olen > stream.Length - offset)
                throw new ISCException("Invalid orders count in serialized query");
            Orders = new ResultOrder[olen];
            for (int i = 0; i < olen; i++)
                Orders[i] = ISCContext.Serializer.Deserialize<ResultOrder>(stream, new ResultOrder(), ref offset);

            Limit = ISCContext.Serializer.Deserialize<ResultLimit>(stream, new ResultLimit(), ref offset);
            Checked = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);
        }

        /// <summary>
        /// Requires at least one predicate and a limit; a null Orders is replaced by an empty array
        /// on this instance, so a zero count is written.
        /// </summary>
        public byte[] Serialize()
        {
            List<Byte> buffer = new List<byte>();

            if (Predicates == null || Predicates.Count == 0)
                throw new ISCException("Cannot perform a remote query without predicates");
            if (Limit == null)
                throw new ISCException("Cannot perform a remote query without a limit specified");

            buffer.AddRange(ISCContext.Serializer.Serialize(Predicates.Count));
            foreach (Predicate p in Predicates)
                buffer.AddRange(ISCContext.Serializer.Serialize(p));

            if (Orders == null)
                Orders = new ResultOrder[] { };

            buffer.AddRange(ISCContext.Serializer.Serialize(Orders.Length));
            foreach (ResultOrder ob in Orders)
                buffer.AddRange(ISCContext.Serializer.Serialize(ob));

            buffer.AddRange(ISCContext.Serializer.Serialize(Limit));
            buffer.AddRange(ISCContext.Serializer.Serialize(Checked));
            return buffer.ToArray();
        }

        #region ICloneable Members

        /// <summary>
        /// Predicates gets a new list and Orders a new array, but both hold the same Predicate and
        /// ResultOrder objects as the source, so converting values in one query's predicates also
        /// shows in the other. Only Limit becomes a separate object.
        /// </summary>
        public object Clone()
        {
            CollectionQuery c = (CollectionQuery)MemberwiseClone();
            c.Predicates = Predicates.ToArray().ToList();
            c.Orders = Orders != null ? (ResultOrder[])Orders.Clone() : null;
            c.Limit = Limit != null ? (ResultLimit)Limit.Clone() : null;
            return c;
        }

        #endregion

        /// <summary>
        /// Serialized as its int value, so the declaration order fixes the numbers on the wire,
        /// from Equal as 0 to GreaterThanOrEqual as 4.
        /// </summary>
        public enum Operator
        {
            Equal,
            LesserThan,
            GreaterThan,
            LesserThanOrEqual,
            GreaterThanOrEqual
        }

        /// <summary>
        /// One WHERE condition holding a field name, a comparison and a value. The value is text
        /// after parsing and becomes the field's typed value after CheckQueryConsistency.
        /// </summary>
        public class Predicate : ICloneable, ISerializable
        {
            /// <summary>
            /// Only the first operator alternatives are tried in order, so "&lt;=" is matched as
            /// "&lt;" followed by "=". Predicates are found by repeated matches with no separator
            /// word; any text between them, such as AND, is skipped. Quotes around the value are
            /// not part of the value group.
            /// </summary>
            private static Regex predicateExp = new Regex(@"\s*(?<field>\w+)\s*(?<operator><|<=|==|>=|>)\s*""?(?<value>\w+)""?", RegexOptions.Singleline);
            private static object syncObj = new object();

            public string Field { get; set; }
            public Operator Operator { get; set; }
            public object Value { get; set; }

            /// <summary>
            /// Returns one Predicate per regex match and throws when there is none, so 'a = 5',
            /// whose single = is not a listed operator, is rejected. 'a &lt;= 5 AND b == "x"' gives
            /// (a, LesserThanOrEqual, "5") and (b, Equal, "x"): when "&lt;" leaves an "=" that
            /// cannot start a value, the regex backtracks to "&lt;=". Values hold only word
            /// characters.
            /// </summary>
            public static List<Predicate> Create(string where)
            {
                MatchCollection mc = predicateExp.Matches(where);
                if (mc.Count == 0)
                    throw new CollectionOperationException("Query", "Empty query's WHERE clause {0}", where);
                var wheres = new List<Predicate>(mc.Count);
                for (int x = 0, len = mc.Count; x < len; x++)
                {
                    Operator op;
                    switch (mc[x].Groups["operator"].Value)
                    {
                        case "<":
                            op = Operator.LesserThan;
                            break;
                        case "<=":
                            op = Operator.LesserThanOrEqual;
                            break;
                        case "==":
                            op = Operator.Equal;
                            break;
                        case ">=":
                            op = Operator.GreaterThanOrEqual;
                            break;
                        case ">":
                            op = Operator.GreaterThan;
                            break;
                        default:
                            throw new CollectionOperationException("Query", "Invalid WHERE operand {0} in {1}", mc[x].Groups["operator"].Value, where);
                    }

                    wheres.Add(new Predicate(mc[x].Groups["field"].Value,
                        op,
                        mc[x].Groups["value"].Value));
                    if (String.IsNullOrEmpty((string)wheres[x].Value))
                        throw new CollectionOperationException("Query", "Invalid WHERE clause value {0}", where);
                }
                return wheres;
            }

            public Predicate() { }

            public Predicate(string field, Operator op, object value)
            {
                if (String.IsNullOrEmpty(field))
                    throw new ArgumentException("Invalid query's field in WHERE clause", "field");
                this.Field = field;
                Operator = op;
                Value = value;
            }

            /// <summary>
            /// Reads the field, the operator as an int, a type tag and then a value of that type,
            /// in the order Serialize writes them.
            /// </summary>
            public void Deserialize(byte[] stream)
            {
                int offset = 0;
                Field = ISCContext.Serializer.DeserializeString(stream, ref offset);
                Operator = (Operator)ISCContext.Serializer.DeserializeInt(stream, ref offset);
                Type t = ISCContext.Serializer.DeserializeType(stream, ref offset);
                Value = ISCContext.Serializer.Deserialize(stream, t, ref offset);
            }

            public byte[] Serialize()
            {
                List<Byte> buffer = new List<byte>();
                buffer.AddRange(ISCContext.Serializer.Serialize(Field));
                buffer.AddRange(ISCContext.Serializer.Serialize((int)Operator));
                // The runtime type is written ahead of the value, so Deserialize can rebuild a
                // value of the same type, whether it is still text or already converted.
                buffer.AddRange(ISCContext.Serializer.SerializeType(Value.GetType()));
                buffer.AddRange(ISCContext.Serializer.Serialize(Value));
                return buffer.ToArray();
            }

            #region ICloneable Members

            public object Clone()
            {
                return (Predicate)MemberwiseClone();
            }

            #endregion

        }

        public class ResultOrder : ICloneable, ISerializable
        {
            private static Regex orderbyExp = new Regex(@"\s*(?<field>\w+)(\s*(?<order>\w+))?\s*", RegexOptions.Singleline);

            public string Field { get; set; }
            public FieldOrder Order { get; set; }

            /// <summary>
            /// Each match is a field optionally followed by a direction word, and any non-word
            /// character such as a comma separates entries. "id DESC, name" gives (id, Descending)
            /// and (name, Ascending), while "id name" reads name as a direction and throws.
            /// Direction words are case-insensitive, and an empty clause gives an empty array.
            /// </summary>
            public static ResultOrder[] Create(string orderby)
            {
                if (String.IsNullOrEmpty(orderby))
                    return new ResultOrder[] { };

                MatchCollection mc = orderbyExp.Matches(orderby);
                if (mc.Count == 0)
                    throw new CollectionOperationException("Query", "Invalid query's ORDER BY clause in " + orderby);

                ResultOrder[] obs = new ResultOrder[mc.Count];
                for (int x = 0, len = obs.Length; x < len; x++)
                {
                    FieldOrder o;
                    switch (mc[x].Groups["order"].Value.ToUpper())
                    {
                        case "":
                            o = FieldOrder.Ascending;
                            break;
                        case "ASC":
                            o = FieldOrder.Ascending;
                            break;
                        case "ASCENDING":
                            o = FieldOrder.Ascending;
                            break;
                        case "DESC":
                            o = FieldOrder.Descending;
                            break;
                        case "DESCENDING":
                            o = FieldOrder.Descending;
                            break;
                        default:
                            throw new CollectionOperationException("Query", "Invalid ORDER BY order {0} in {1}", mc[x].Groups["order"].Value, orderby);
                    }

                    obs[x] = new ResultOrder(mc[x].Groups["field"].Value, o);
                }
                return obs;
            }

            public ResultOrder() { }

            public ResultOrder(string field, FieldOrder order)
            {
                if (String.IsNullOrEmpty(field))
                    throw new ArgumentException("Invalid query's field in ORDER BY clause", "field");
                this.Field = field;
                Order = order;
            }

            public void Deserialize(byte[] stream)
            {
                int offset = 0;
                Field = ISCContext.Serializer.DeserializeString(stream, ref offset);
                // Order travels as its int value, so both sides need the same FieldOrder
                // numbering.
                Order = (FieldOrder)ISCContext.Serializer.DeserializeInt(stream, ref offset);
            }

            public byte[] Serialize()
            {
                List<Byte> buffer = new List<byte>();
                buffer.AddRange(ISCContext.Serializer.Serialize(Field));
                buffer.AddRange(ISCContext.Serializer.Serialize((int)Order));
                return buffer.ToArray();
            }
            #region ICloneable Members

            public object Clone()
            {
                return (ResultOrder)MemberwiseClone();
            }

            #endregion
        }

        /// <summary>
        /// Result window taken from a LIMIT clause written as first,last.
        /// </summary>
        public class ResultLimit : ICloneable, ISerializable
        {

            public long First { get; set; }
            public long Last { get; set; }

            /// <summary>
            /// Requires exactly one comma: "0,10" gives First 0 and Last 10, while "10" or
            /// "0,10,20" throws. long.Parse accepts blanks around each number, and its failures,
            /// overflow included, are rethrown as CollectionOperationException carrying the
            /// parser's message.
            /// </summary>
            public static ResultLimit Create(string limit)
            {
                string[] limits = limit.Split(',');
                if (limits.Length != 2)
                    throw new CollectionOperationException("Query", "Invalid LIMIT clause in {0}", limit);
                try
                {
                    ResultLimit l = new ResultLimit(long.Parse(limits[0]), long.Parse(limits[1]));
                    return l;
                }
                catch (Exception e)
                {
                    throw new CollectionOperationException("Query", "Invalid LIMIT clause in {0}: {1}", limit, e.Message);
                }
            }

            public ResultLimit() { }

            public ResultLimit(long first, long last)
            {
                First = first;
                Last = last;
            }

            public void Deserialize(byte[] stream)
            {
                int offset = 0;
                First = ISCContext.Serializer.DeserializeLong(stream, ref offset);
                Last = ISCContext.Serializer.DeserializeLong(stream, ref offset);
            }

            /// <summary>
            /// Rejects negative bounds and, when both are zero, sets Last to 1000 on this instance
            /// before writing, so the caller also sees the change afterwards.
            /// </summary>
            public byte[] Serialize()
            {
                List<Byte> buffer = new List<byte>();

                if (First < 0)
                    throw new ISCException("Limits on a remote query cannot be negative");
                if (Last < 0)
                    throw new ISCException("Limits on a remote query cannot be negative");
                if (First == Last && Last == 0)
                    Last = 1000;

                buffer.AddRange(ISCContext.Serializer.Serialize(First));
                buffer.AddRange(ISCContext.Serializer.Serialize(Last));
                return buffer.ToArray();
            }

            #region ICloneable Members

            public object Clone()
            {
                return (ResultLimit)MemberwiseClone();
            }

            #endregion
        }
    }
}
