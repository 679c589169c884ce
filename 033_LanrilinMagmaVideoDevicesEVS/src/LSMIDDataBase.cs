/*
 * Keeps a list of LSMID strings behind one lock and finds the first unused ID made of three
 * digits, a letter A to F and "/00".
 */
using System.Collections.Generic;

namespace Lanrilin.Magma.VideoDevices.EVS
{
	/// <summary>
	/// Check list
	/// </summary>
	public class LSMIDDataBase
	{
		private List<string> m_lsmIDList = new List<string>();
		private object m_lock = new object();

		/// <summary>
		/// Returns the underlying list itself, so reads through it do not take m_lock.
		/// </summary>
		public List<string> LSMIDList { get { return m_lsmIDList; } }

		public void ClearAllLSMID()
		{
			lock (m_lock)
			{
				m_lsmIDList.Clear();
			}
		}

		public void AddLSMID(string pLSMID)
		{
			lock (m_lock)
			{
				m_lsmIDList.Add(pLSMID);
			}
		}

		public bool ExistsLSMID(string pLSMID)
		{
			lock (m_lock)
			{
				if (m_lsmIDList.Exists(s => s == pLSMID))
				{
					return true;
				}

				return false;
			}
		}

		public string GetAvailableLSMID()
		{
			char[] listUL = new char[] { 'A', 'B', 'C', 'D', 'E', 'F' };
			// Letters form the outer loop, so every number with A is tried before B; with 100A/00
			// taken the result is 101A/00, and when all 5400 candidates exist an empty string is
			// returned.
			for (int ul = 0; ul < listUL.Length; ul++)
			{
				for (int ci = 0; ci <= 999; ci++)
				{
					string lsmidToTest = string.Format("{0}{1}/00", ci.ToString("000"), listUL[ul]);
					// Candidates whose first character is '0', meaning numbers 000 to 099, are
					// never handed out; the first candidate tried is 100A/00.
					if (lsmidToTest.ToCharArray()[0] != '0')
					{
						if (ExistsLSMID(lsmidToTest) == false)
						{
							return lsmidToTest;
						}
					}
				}
			}
			return "";
		}
	}
}
