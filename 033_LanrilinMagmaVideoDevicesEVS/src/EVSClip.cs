/*
 * Immutable pair of an LSMID and a name for one clip-database entry, shown by ToString as "LSMID -
 * Name".
 */
using System.IO.Ports;

namespace Lanrilin.Magma.VideoDevices.EVS
{
	public class EVSClip
	{
		public string LSMID { get; private set; }
		public string Name { get; private set; }

		public EVSClip(string pLSMID, string pName)
		{
			LSMID = pLSMID;
			Name = pName;
		}

		public override string ToString()
		{
			return LSMID + " - " + Name;
		}
	}
}
