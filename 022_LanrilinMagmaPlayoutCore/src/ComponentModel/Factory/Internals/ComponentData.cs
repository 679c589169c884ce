/*
 * Gathers reflection metadata for one component type: the constructor to call, a ParameterData for
 * each of its parameters, and ParameterData for the properties and fields marked with
 * ComponentParamAttribute. Everything is computed once in the constructor. The constructor must be
 * chosen before the parameter list can be read from it. The constructor is chosen in this order:
 * exactly one marked with ComponentConstructorAttribute, otherwise exactly one public constructor,
 * otherwise the type's only constructor. Any ambiguity throws a ComponentException.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory.Internals
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal class ComponentData
    {
        public Type ClassType { get; private set; }
        public ConstructorInfo Ctor { get; private set; }
        public string Id { get; private set; }
        public IList<ParameterData<ParameterInfo>> Parameters { get; private set; }
        public IList<ParameterData<PropertyInfo>> Properties { get; private set; }
        public IList<ParameterData<FieldInfo>> Fields { get; private set; }

        public ComponentData(string id, Type t)
        {
            this.ClassType = t;
            // FindConstructor must run first because the parameter list comes from the chosen
            // constructor. If it throws, no lists are built.
            this.Ctor = FindConstructor(t);
            this.Parameters = CreateParametersList(t, this.Ctor);
            this.Properties = this.FindParamPropertiesOrField(t, (tt, f) => tt.GetProperties(f));
            this.Fields = this.FindParamPropertiesOrField(t, (tt, f) => tt.GetFields(f));
            this.Id = id;
        }

        private IList<ParameterData<T>> FindParamPropertiesOrField<T>(Type t, Func<Type, BindingFlags, T[]> getter) where T : class
        {
            // These flags include private and static members as well as public instance ones.
            T[] properties = getter(t, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            List<ParameterData<T>> ret = new List<ParameterData<T>>();
            // dynamic is used because T is only constrained to class, so GetCustomAttributes and
            // Name are bound at run time on the actual PropertyInfo or FieldInfo.
            foreach (dynamic info in properties)
            {
                // Only the first ComponentParamAttribute counts, and inherited ones are included.
                // Members without the attribute are skipped entirely.
                ComponentParamAttribute attr = ((ComponentParamAttribute[])info.GetCustomAttributes(typeof(ComponentParamAttribute), true)).OfType<ComponentParamAttribute>().FirstOrDefault();
                if (attr != null)
                {
                    // A blank or whitespace Name falls back to the member's own name. For example,
                    // a bare [ComponentParam] on a property Width gives the id "Width".
                    string paramName = string.IsNullOrWhiteSpace(attr.Name) ? info.Name : attr.Name;
                    ret.Add(new ParameterData<T>(paramName, info, attr.Default));
                }
            }
            return ret;
        }

        private static IList<ParameterData<ParameterInfo>> CreateParametersList(Type t, ConstructorInfo constructorInfo)
        {
            ParameterInfo[] parameters = constructorInfo.GetParameters();
            List<ParameterData<ParameterInfo>> ret = new List<ParameterData<ParameterInfo>>(parameters.Length);

            foreach (var info in parameters)
            {
                // Unlike properties and fields, every constructor parameter gets an entry. An
                // unmarked parameter uses its own name and passes no explicit default.
                ComponentParamAttribute attr = info.GetCustomAttributes(typeof(ComponentParamAttribute), false).FirstOrDefault() as ComponentParamAttribute;
                if (attr != null)
                {
                    string paramName = string.IsNullOrWhiteSpace(attr.Name) ? info.Name : attr.Name;
                    ret.Add(new ParameterData<ParameterInfo>(paramName, info, attr.Default));
                }
                else
                {
                    ret.Add(new ParameterData<ParameterInfo>(info.Name, info, null));
                }
            }
            // The parameter list is returned read-only, while the property and field lists stay as
            // plain Lists.
            return ret.AsReadOnly();
        }

        private static ConstructorInfo FindConstructor(Type t)
        {
            ConstructorInfo[] ctorInfo = t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var namedCtor = ctorInfo.Where(c => c.GetCustomAttributes(typeof(ComponentConstructorAttribute), true).Any()).ToList();            
            var publicCtor = ctorInfo.Where(c => c.IsPublic).ToList();
            var allCtor = ctorInfo.ToList();

            // Two or more marked constructors are rejected even when one of them is public.
            if (namedCtor.Count > 1)
                throw new ComponentException("Type " + t.Name +" has more than one constructor marked ComponentCtor.");
            if (namedCtor.Count == 1) 
                return namedCtor[0];

            if (publicCtor.Count > 1)
                throw new ComponentException("Type " + t.Name + " has no constructor marked ComponentCtor and more than one public constructors.");
            // A single public constructor wins even when non-public ones exist beside it.
            if (publicCtor.Count == 1)
                return publicCtor[0];
            // Reached only when there are no public constructors. A type with one private or
            // internal constructor still resolves. For example, two internal constructors with
            // none marked fall through to the exception.
            if (allCtor.Count == 1) 
                return allCtor[0];

            throw new ComponentException("Type " + t.Name + " has neither a constructor marked ComponentCtor nor a public one and has too many protected/private/internal ones.");
        }
    }
}
