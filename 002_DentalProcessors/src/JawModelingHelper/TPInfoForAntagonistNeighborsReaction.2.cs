/*
 * Holds data for one tooth part: a list of info objects for its antagonist tooth parts, and a
 * native PointSearch pointer. Both start as null, and only the list has a setter. Dispose, the
 * protected Dispose overload and ReleaseResources all end in the same aups call.
 */
using DentalBase;
using DentalData;
using System;
using System.Collections.Generic;

namespace JawModelingHelper
{
	public partial class TPInfoForAntagonistNeighborsReaction : IDisposable
	{
		private ToothPart m_forTP;
		private List<TPInfoForAntagonistNeighborsReaction> m_antagonistToothPartsInfo;
		private unsafe PointSearch* m_TPPointSearch;

		public unsafe TPInfoForAntagonistNeighborsReaction(ToothPart forTP)
		{
			m_forTP = forTP;
			m_antagonistToothPartsInfo = null;
			m_TPPointSearch = null;
		}

		private void ReleaseResources()
		{
			aups();
		}

		public ToothPart ForToothPart => m_forTP;

		public List<TPInfoForAntagonistNeighborsReaction> AntagonistToothPartsInfo
		{
			get
			{
				return m_antagonistToothPartsInfo;
			}
			set
			{
				m_antagonistToothPartsInfo = value;
			}
		}

		public unsafe PointSearch* TPPointSearch()
		{
			return m_TPPointSearch;
		}

		/// <summary>
		/// Both branches make the same call, so the disposing flag does not change what happens.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				aups();
				return;
			}
			aups();
		}

		public void Dispose()
		{
			Dispose(true);
			// Finalization is suppressed because aups has already run through Dispose(true).
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
