/*
 * Serializable, sequentially laid out value holding two centers, a belt offset, tooth-to-tooth
 * flags and a circular profile curve.
 */
using System.Runtime.InteropServices;
using System;
using DentalBaseDotNet;

namespace DentalProcessors
{

	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct ConnectorBackupPartSettingsBackup
	{
        public Vec3 m_Center1;
        public Vec3 m_Center2;
        public Vec3 m_BeltCenterOffset;
		public bool? _EnableToothToToothUserConstraints;
		public bool isToothToTooth;
		public CircularProfileCurve m_ProfileCurve;
	}
}
