/*
 * Turns "package" blocks into PackageType entries in the symbol table that it shares with
 * ServiceParser. ParsePackage is registered in the constructor. It finds every serves and uses
 * block and passes each block's body to CreateServes or CreateUses. Those two match the body entry
 * by entry, resolve each service name against local and then imported service types, and attach
 * the parsed metadata. A package can name only services that are already in a table when it is
 * parsed, because an unknown name throws.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Language.Parsers
{
	public class PackageParser : ServiceParser
	{
		/// <summary>
		/// Package types defined by this parser, which ParsePackage writes into
		/// _symbols.PackageTypes.
		/// </summary>
		public Dictionary<string, PackageType> DefinedPackageTypes
		{
			get { return this._symbols.PackageTypes; }
		}
		/// <summary>
		/// Package types that come from imports and are held by _imports.
		/// </summary>
		public Dictionary<string, PackageType> ImportedPackageTypes
		{
			get { return this._imports.PackageTypes; }
		}

		/// <summary>
		/// One serves entry: a service identifier, optional separators, then optional metadata.
		/// </summary>
		private Regex servesItemExp = new Regex(string.Format(
			"(?<identifier>{0}){1}*(?<meta>{2})?", CommonEx.identifier, CommonEx.separators, CommonEx.meta),
			RegexOptions.Singleline
		);
		/// <summary>
		/// One uses entry: the identifier needs at least one separator after it, then an optional
		/// "mandatory" keyword and optional metadata.
		/// </summary>
		private Regex usesItemExp = new Regex(string.Format(
			"(?<identifier>{0}){1}+(?<mandatory>mandatory)?(?<meta>{2})?", CommonEx.identifier, CommonEx.separators, CommonEx.meta),
			RegexOptions.Singleline
		);
		/// <summary>
		/// The "serves" and "uses" block patterns capture the text between the braces in a named
		/// group.
		/// </summary>
		private Regex servesExp = new Regex(string.Format(
			"serves{0}*\\{{(?<serves>{1})\\}}", CommonEx.separators, CommonEx.whatever),
			RegexOptions.Singleline
		);
		private Regex usesExp = new Regex(string.Format(
			"uses{0}*\\{{(?<uses>{1})\\}}", CommonEx.separators, CommonEx.whatever),
			RegexOptions.Singleline
		);

		public PackageParser() : base() {
			RegisterBlockParser("package", ParsePackage);
		}

		/// <summary>
		/// Looks the name up exactly as written, local service types first, so a local definition
		/// wins over an import with the same name. It returns null when neither table has the name,
		/// and the callers turn that into a ParserException.
		/// </summary>
		private ServiceType GetServiceType(string name) {
			ServiceType service;
			if (this._symbols.ServiceTypes.TryGetValue(name, out service)) return service;
			if (this._imports.ServiceTypes.TryGetValue(name, out service)) return service;
			return null;
		}
	
		private List<PackageItem> CreateServes(string identifier, string content)
		{
			var servesItems = this.servesItemExp.Matches(content);
			List<PackageItem> items = new List<PackageItem>();
			for (int index = 0; index < servesItems.Count; index++) {
				var vi = servesItems[index];
				string serviceName = vi.Groups["identifier"].Value;
				// An identifier group that captured the word "meta" means metadata was written
				// with no service name before it.
				if (serviceName == "meta") throw new ParserException("Undefined identifier for package serves element in package {0}", identifier);
				var serviceType = GetServiceType(serviceName);
				if (serviceType == null) throw new ParserException("Unknown service type {0} referred in package {1}", serviceName, identifier);
				items.Add(	
					new PackageItem(
						serviceName,
						serviceType,
						ParseMeta("package serves", serviceName, vi.Groups["meta"].Value)
					)
				);
			}
			return items;
		}

		private List<PackageItem> CreateUses(string identifier, string content)
		{
			var usesItems = this.usesItemExp.Matches(content);
			List<PackageItem> items = new List<PackageItem>();
			for (int index = 0; index < usesItems.Count; index++) {
				var vi = usesItems[index];
				string serviceName = vi.Groups["identifier"].Value;
				// The group is empty when the keyword is absent, so an item is mandatory only when
				// the word is written out.
				string mandator = vi.Groups["mandatory"].Value;
				if (serviceName == "meta") throw new ParserException("Undefined identifier for package uses element in package {0}", identifier);
				var serviceType = GetServiceType(serviceName);
				if (serviceType == null) throw new ParserException("Unknown service type {0} referred in package {1}", serviceName, identifier);
				items.Add(	
					new PackageItem(
						serviceName,
						serviceType,
						mandator == "mandatory",
						ParseMeta("package uses", serviceName, vi.Groups["meta"].Value)
					)
				);
			}
			return items;
		}

		internal void ParsePackage(string name, string identifier, Metadata meta, string content)
		{
			var servesItems = this.servesExp.Matches(content);
			// A package needs at least one serves block, but it may have no uses block, which
			// gives an empty uses list.
			if (servesItems.Count == 0) throw new ParserException("No serves directive found in package {0} definition", identifier);
			
			var usesItems = this.usesExp.Matches(content);

			var serves = new List<PackageItem>();
			// Several serves or uses blocks are allowed, and their items are joined in source
			// order.
			for (int index = 0; index < servesItems.Count; index++) serves.AddRange(CreateServes(identifier, servesItems[index].Groups["serves"].Value));
			var uses = new List<PackageItem>();
			for (int index = 0; index < usesItems.Count; index++) uses.AddRange(CreateUses(identifier, usesItems[index].Groups["uses"].Value));

			// Namespace "a.b" with identifier "P" gives the key "a.b.P". Assigning through the
			// indexer replaces any package already stored under that key.
			var packageName = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
			this._symbols.PackageTypes[packageName] = (new PackageType(
				identifier,
				Namespace,
				serves.ToArray(),
				uses.ToArray()
			));
		}
	}
}
