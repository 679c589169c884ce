/*
 * Holds a command until every named source has signalled: Signal removes a source under a lock and
 * reports true once none remain.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Command
{
	internal class WaitingCommand<T> where T : ICommand
	{
		private object syncObj = new object();
		
		internal T Command { get; private set; }
		internal List<string> WaitingList { get; private set; }
		internal DateTime Since { get; private set; }

		/// <summary>
		/// The list is copied, so later changes to the caller's list do not affect this command.
		/// Since records the UTC time of creation.
		/// </summary>
		internal WaitingCommand(T command, List<string> signalsToWait)
		{
			Since = DateTime.UtcNow;
			this.Command = command;
			WaitingList = new List<string>();
			WaitingList.AddRange(signalsToWait);
		}

		/// <summary>
		/// List.Remove drops only the first match and ignores unknown sources. With an empty list,
		/// the first call already returns true.
		/// </summary>
		internal bool Signal(string source)
		{
			lock (syncObj)
			{
				WaitingList.Remove(source);
				return (WaitingList.Count == 0);
			}
		}
	}
}
