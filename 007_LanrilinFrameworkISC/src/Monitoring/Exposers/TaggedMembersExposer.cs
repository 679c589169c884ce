using System;
using System.Collections.Generic;
using System.Reflection;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.Monitoring.Exposers
{
	/// <summary>
	/// Exposes the fields and properties tagged [Monitorable] of an object whose class is tagged
	/// [Monitorable], under the names the tags give.
	/// </summary>
	public class TaggedMembersExposer : IMonitorable
	{
		private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public object Target { get; private set; }

		public TaggedMembersExposer(object target)
		{
			if (!target.GetType().IsDefined(typeof(MonitorableAttribute), true))
				throw new NotMonitorableException(target.GetType().FullName);
			Target = target;
		}

		public Dictionary<string, object> Read()
		{
			var values = new Dictionary<string, object>();
			for (var type = Target.GetType(); type != null; type = type.BaseType)
			{
				foreach (var member in type.GetMembers(Members | BindingFlags.DeclaredOnly))
				{
					var tag = (MonitorableAttribute)Attribute.GetCustomAttribute(member, typeof(MonitorableAttribute));
					if (tag == null || values.ContainsKey(tag.Name))
						continue;
					if (member is FieldInfo)
						values[tag.Name] = ((FieldInfo)member).GetValue(Target);
					else if (member is PropertyInfo)
						values[tag.Name] = ((PropertyInfo)member).GetValue(Target, null);
				}
			}
			return values;
		}
	}
}
