/*
 * Resolves the storage settings a collection should use by merging a caller-supplied
 * CollectionInformation with one registered under the same identifier in
 * ISCContext.Application.Collections. Type and Owner left empty at the end fall back to
 * Settings.StorageDefaultType and the application's "Owner" parameter. ChangeIdentifier derives a
 * new instance with a chosen identifier, and Install applies the same defaults to an existing
 * instance.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Monitoring.Exposers;
using System;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	[Monitorable("CollectionInformation", "The CollectionInformation class", MonitorLevelTypes.Framework, "Framework.CollectionInformation")]
	public class CollectionInformation
	{
		internal static CollectionInformation Load(string identifier, CollectionInformation specific)
		{
			CollectionInformation ret;
			// Falls back to specific when there is no identifier or the registry has no entry for
			// it, so the registry is only consulted for a non-empty identifier.
			if (string.IsNullOrEmpty(identifier) || !ISCContext.Application.Collections.TryGetValue(identifier, out ret)) ret = specific;
			if (ret == null) ret = new CollectionInformation() { Identifier = identifier };
			// This branch runs only when a registered entry was found; specific's non-empty values
			// are written onto that registered instance itself, since the out parameter yields a
			// reference to it rather than a copy.
			if (specific != null && ret != specific)
			{
				if (!string.IsNullOrEmpty(specific.Identifier)) ret.Identifier = specific.Identifier;
				// The condition holds whenever specific is true or the two values differ, so ret
				// always ends up with specific's ClearStorage.
				if (specific.ClearStorage || specific.ClearStorage != ret.ClearStorage) ret.ClearStorage = specific.ClearStorage;
				// Likewise always copies specific's mode, including Synchronous.
				if (specific.NotificationMode != CollectionNotificationMode.Synchronous || specific.NotificationMode != ret.NotificationMode) ret.NotificationMode = specific.NotificationMode;
				if (!string.IsNullOrEmpty(specific.Type)) ret.Type = specific.Type;
				if (!string.IsNullOrEmpty(specific.Owner)) ret.Owner = specific.Owner;
			}
			// Example: Load("Orders", new CollectionInformation { Owner = "X" }) with a registered
			// "Orders" whose Type is empty yields Owner "X" and Type Settings.StorageDefaultType.
			if (string.IsNullOrEmpty(ret.Type)) ret.Type = Settings.StorageDefaultType;
			if (string.IsNullOrEmpty(ret.Owner)) ret.Owner = ISCContext.Application.Parameters["Owner"];
			return ret;
		}

		/// <summary>
		/// Copies every setting into a new instance, and source's own identifier wins; the argument
		/// only fills an empty one. With source.Identifier "A" and identifier "B" the result is
		/// "A". A null source gives a bare instance holding only the identifier.
		/// </summary>
		internal static CollectionInformation ChangeIdentifier(CollectionInformation source, string identifier)
		{
			if (source == null) return new CollectionInformation() { Identifier = identifier };
			CollectionInformation ret = new CollectionInformation()
			{
				ClearStorage = source.ClearStorage,
				NotificationMode = source.NotificationMode,
				Type = source.Type,
				Owner = source.Owner
			};
			ret.Identifier = string.IsNullOrEmpty(source.Identifier) ? identifier : source.Identifier;
			return ret;
		}

		[Monitorable("Type", "The storage type", MonitorLevelTypes.Framework, "Framework.CollectionInformation.Type")]
		public string Type { get; set; }
		[Monitorable("Identifier", "The storage identifier", MonitorLevelTypes.Framework, "Framework.CollectionInformation.Identifier")]
		public string Identifier { get; set; }
		[Monitorable("Owner", "The storage owner", MonitorLevelTypes.Framework, "Framework.CollectionInformation.Owner")]
		public string Owner { get; set; }
		[Monitorable("NotificationMode", "The collection notification mode", MonitorLevelTypes.Framework, "Framework.CollectionInformation.NotificationMode")]
		public CollectionNotificationMode NotificationMode { get; set; }
		public bool ClearStorage { get; set; }

		/// <summary>
		/// Fills the same defaults as Load, but on this instance, and returns this so the call can
		/// be chained.
		/// </summary>
		internal CollectionInformation Install()
		{
			if (string.IsNullOrEmpty(Type)) Type = Settings.StorageDefaultType;
			if (string.IsNullOrEmpty(Owner)) Owner = ISCContext.Application.Parameters["Owner"];
			return this;
		}
	}
}
