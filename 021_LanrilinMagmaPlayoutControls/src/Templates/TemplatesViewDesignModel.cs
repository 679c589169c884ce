/*
 * Design-time data for the templates view. It fills a Bucket with two sample Graphic entries so
 * the designer has rows to show.
 */
using System;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Magma.Playout.Controls.Templates
{

	public class TemplatesViewDesignModel
	{
		#region Model properties
		public Bucket Bucket { get; set; }
		#endregion

		public TemplatesViewDesignModel()
		{
			Bucket = new Bucket();

			var adv = new Graphic() { Name = "Lineup", Description = "ITA - GER", LastModifiedTime = new DateTime(2012, 6, 23, 16, 00, 0), IsComplete = true, Layer = "L1" };
			Bucket.Add(adv);

			adv = new Graphic() { Name = "Stats Big", Description = "FRA - SPA", LastModifiedTime = new DateTime(2012, 6, 23, 20, 45, 0), IsComplete = true, Layer = "MIDDLE" };
			Bucket.Add(adv);
		}
	}
}
