/*
 * Describes one injectable slot, which can be a constructor parameter, a property or a field. It
 * records the id the slot is looked up by, its reflection info, its declared type and the value
 * used when nothing is supplied. Defaults are taken in this order: an explicit non-null default,
 * then an optional parameter's RawDefaultValue, then the zero value of the type.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory.Internals
{
    using System;
    using System.Reflection;

    internal class ParameterData<T> where T : class
    {
        public string Id { get; private set; }
        public T Info { get; private set; }
        public Type ParamType { get; private set; }
        public object Default { get; private set; }

        public ParameterData(string id, T pi, object def = null)
        {
            this.ParamType = GetTypeOf(pi);
            // A null def means "none given", so it falls through to the next rules.
            if (def != null)
                this.Default = def;
            else if (pi is ParameterInfo && ((ParameterInfo)(object)pi).IsOptional)
                this.Default = ((ParameterInfo)(object)pi).RawDefaultValue;
            else
                this.Default = GetDefault(this.ParamType);
            this.Info = pi;
            this.Id = id;
        }

        private Type GetTypeOf(T pi)
        {
            if (pi is ParameterInfo)
                return ((ParameterInfo)(object)pi).ParameterType;
            if (pi is PropertyInfo)
                return ((PropertyInfo)(object)pi).PropertyType;
            if (pi is FieldInfo)
                return ((FieldInfo)(object)pi).FieldType;
            // Any other T counts as object, so its default ends up null.
            return typeof(object);
        }

        private object GetDefault(Type t)
        {
            // int gives 0, int? gives null and string gives null.
            if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
                return Activator.CreateInstance(t);
            else
                return null;
        }
    }
}
