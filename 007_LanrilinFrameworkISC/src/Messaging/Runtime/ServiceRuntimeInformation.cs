using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// What a running service tells about itself in probes and registrations; the least loaded
	/// comes first.
	/// </summary>
	public class ServiceRuntimeInformation : ISerializable, System.IComparable
	{
		public int Workload { get; set; }

		public void Deserialize(byte[] stream)
		{
			var index = 0;
			Workload = ISCContext.Serializer.DeserializeInt(stream, ref index);
		}

		public byte[] Serialize()
		{
			return ISCContext.Serializer.Serialize(Workload);
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public int CompareTo(object other)
		{
			var o = other as ServiceRuntimeInformation;
			return o == null ? 1 : Workload.CompareTo(o.Workload);
		}
	}
}
