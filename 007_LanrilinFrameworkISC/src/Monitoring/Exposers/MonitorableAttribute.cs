using System;

namespace Lanrilin.Framework.Monitoring.Exposers
{
	/// <summary>
	/// Marks a class as monitorable, and the fields and properties of it that are exposed.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
	public class MonitorableAttribute : Attribute
	{
		public string Name { get; private set; }
		public string Description { get; private set; }
		public MonitorLevelTypes Level { get; private set; }
		public string Tag { get; private set; }

		public MonitorableAttribute(string name, string description, MonitorLevelTypes level, string tag)
		{
			Name = name;
			Description = description;
			Level = level;
			Tag = tag;
		}
	}
}
