using Lanrilin.Framework.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.Helpers {
    /// <summary>
    /// Decorate your Assembly with this attribute to indicate if it supports auto registration for serialization.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = true)]
    sealed public class AutoRegisterDataContractsAttribute : Attribute {
        // This is a positional argument
        public AutoRegisterDataContractsAttribute(bool shouldAutoRegister) {
            AutoRegister = shouldAutoRegister;
        }

        public bool AutoRegister { get; private set; }
    }

    /// <summary>
    /// Handles serialization and auto registration of types.
    /// </summary>
    static public class Serialization {

        /// <summary>
        /// Creates an instance using the top level object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <returns></returns>
        static public T Create<T>(Stream stream) {
            // Known types are taken at each call, so types registered by later assembly loads are
            // used from then on.
            return (T)new DataContractSerializer(typeof(T), GetSerializationTypes()).ReadObject(stream);
        }

        /// <summary>
        /// Registers a Type for serialization (if it is not already registered)
        /// </summary>
        /// <param name="type">Type to register</param>
        static private void RegisterTypeForSerialization(Type type) {
            lock (s_knownTypesLock) {
                if (!s_knownTypes.Contains(type))
                    s_knownTypes.Add(type);
            }
        }

        static Logger Log => Logger.Get("Core");

        /// <summary>
        /// Uses the DataContractSerializer to serialize the object into the memory stream.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="memoryStream"></param>
        static public void Serialize<T>(this T obj, MemoryStream memoryStream) {
            Log.WriteInfo("Serialize to stream of {0}", typeof(T).Name);
            new DataContractSerializer(typeof(T), GetSerializationTypes()).WriteObject(memoryStream, obj);
        }

        static public XDocument Serialize<T>(this T obj) {
            Log.WriteInfo("Serialize to XDocument of {0}", typeof(T).Name);
            MemoryStream m = new MemoryStream();
            // Position is reset afterwards because writing leaves it at the end of the stream.
            Serialize(obj, m);
            m.Position = 0;

            return XDocument.Parse(new StreamReader(m).ReadToEnd());
        }

        static List<Type> s_knownTypes = new List<Type>();
        static object s_knownTypesLock = new object();

        #region Private Members

        /// <summary>
        /// First access hooks assembly loading and scans loaded assemblies once; the hook is added
        /// before the scan so an assembly loading during the scan is not missed.
        /// </summary>
        static Lazy<bool> s_initDone = new Lazy<bool>(CreateSerializationTypes);

        /// <summary>
        /// Creates the initial set of known types through auto discovery.
        /// </summary>
        /// <returns></returns>
        static private bool CreateSerializationTypes() {
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;

            //Do we need to check already loaded assemblies, it seems at the moment they are not. Left in, in case the order of these things changes.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                RegisterAssemblyForSerialization(asm);

            // XElement is always known so payloads can carry raw XML.
            RegisterTypeForSerialization(typeof(XElement));

            return true;
        }

        //Here we return a list copy because the DataContractSerializer might iterate over the array while signals are processed - enumerator error!
        /// <summary>
        /// Grab the known types list
        /// </summary>
        /// <returns>A new list containing the registered known types</returns>
        static private IEnumerable<Type> GetSerializationTypes() {
            if (s_initDone.Value) {
                lock (s_knownTypesLock) {
                    // A copy is returned under the lock so the serializer never enumerates the
                    // shared list while a loading assembly adds to it.
                    return new List<Type>(s_knownTypes);
                }
            } else {
                // Not reachable: the initializer only returns true.
                throw new Exception();
            }
        }

        /// <summary>
        /// Handler to process an assembly load event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Event args</param>
        static private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
            RegisterAssemblyForSerialization(args.LoadedAssembly);
        }

        /// <summary>
        /// Registers the data contract types of an assembly that opts in to auto registration.
        /// </summary>
        static private void RegisterAssemblyForSerialization(Assembly asm) {
            Log.WriteInfo("RegisterAssemblyForSerialization assembly = [{0}]", asm.FullName);

            // Only assemblies marked with the attribute and true are scanned; unmarked ones are
            // skipped.
            AutoRegisterDataContractsAttribute autoRegister = asm.GetCustomAttributes(typeof(AutoRegisterDataContractsAttribute), false).OfType<AutoRegisterDataContractsAttribute>().FirstOrDefault();
            if (autoRegister != null) {
                if (autoRegister.AutoRegister) {
                    foreach (Type type in asm.GetTypes()) {
                        try {
                            Log.WriteInfo("RegisterAssemblyForSerialization type = [{0}]", type.Name);
                            // Only closed, non-generic data contract types are registered; a
                            // failure on one type is logged and the scan goes on.
                            if ((type.GetCustomAttributes(typeof(DataContractAttribute), true)).Any() && !type.IsGenericTypeDefinition && !type.IsGenericType) {
                                RegisterTypeForSerialization(type);
                            }
                        }
                        catch (Exception ex) {
                            Log.WriteWarning("RegisterAssemblyForSerialization exception:\n{0}", ex);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
