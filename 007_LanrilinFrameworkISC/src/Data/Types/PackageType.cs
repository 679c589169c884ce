/*
 * Models a package as a named type that serves and uses service types. Each of those is wrapped in
 * a PackageItem, which adds an identifier, metadata and a mandatory flag. PackageType keeps the
 * items private, exposes only their related ServiceType values through Serves and Uses, and
 * compares packages item by item in order.
 */
using System;

namespace Lanrilin.Framework.ISC.Data.Types
{
    public class PackageItem : BaseType
    {
        public ServiceType RelatedServiceType { get; set; }
        public bool Mandatory { get; private set; }

        public PackageItem(string identifier, ServiceType service, bool mandatory, Metadata meta)
            : base(identifier, meta)
        {
            RelatedServiceType = service;
            Mandatory = mandatory;
        }

        /// <summary>
        /// This form leaves Mandatory false.
        /// </summary>
        public PackageItem(string identifier, ServiceType service, Metadata meta)
            : base(identifier, meta)
        {
            RelatedServiceType = service;
        }

        public int CompareTo(PackageItem item)
        {
            return base.CompareTo(item);
        }
    }
    
    public class PackageType : BaseType, IComparable<PackageType>
    {
        private PackageItem[] _serves;
        private PackageItem[] _uses;
        
        public string Namespace { get; set; }

        /// <summary>
        /// Hides the inherited FullName, so only calls through a PackageType reference get the
        /// qualified form; for example, namespace "a.b" and name "P" give "a.b.P".
        /// </summary>
        public new string FullName
        {
            get { return String.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name; }
        }

        
        public PackageType(string name, string ns, PackageItem[] serves, PackageItem[] uses)
            : base(name)
        {
            _serves = serves;
            _uses = uses;
            Namespace = ns;
        }

        public int CompareTo(PackageType packageType)
        {
            // Acts as an equality test rather than an ordering: it never returns a negative value.
            // It returns 0 only when the base comparison matches, both arrays have the same
            // lengths, and every serves and uses item compares equal at the same position.
            if (base.CompareTo(packageType) != 0 || _serves.Length != packageType._serves.Length || _uses.Length != packageType._uses.Length)
                return 1;

            for (int i = 0; i < _serves.Length; i++)
                if (_serves[i].CompareTo(packageType._serves[i]) != 0)
                    return 1;

            for (int i = 0; i < _uses.Length; i++)
                if (_uses[i].CompareTo(packageType._uses[i]) != 0)
                    return 1;

            return 0;
        }
        
        public override int CompareTo(object obj)
        {
            PackageType packageType = obj as PackageType;

            // A null or non-PackageType argument throws ArgumentException instead of being
            // ordered.
            if (packageType == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(packageType);
        }

        public ServiceType[] Serves
        {
            get
            {
                // A new array is built on each call, so callers can change it without touching the
                // package's items.
                ServiceType[] serves = new ServiceType[_serves.Length];
                for (int i = 0, iMax = _serves.Length; i < iMax; i++)
                    serves[i] = _serves[i].RelatedServiceType;
                return serves;
            }
        }

        public ServiceType[] Uses
        {
            get
            {
                ServiceType[] uses = new ServiceType[_uses.Length];
                for (int i = 0, iMax = _uses.Length; i < iMax; i++)
                    uses[i] = _uses[i].RelatedServiceType;
                return uses;
            }
        }
    }
}
