// Stand-in for the CAD host's DentalHelperLib.BackupUpcomingChangesSynchronizer (the parts about to change backed up as one
// undoable change while it is held); not the host's code. It keeps a copy of each part's mesh and matrix until disposed.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public class BackupUpcomingChangesSynchronizer : IDisposable
    {
        private readonly List<ViewerObject> m_Backups = new List<ViewerObject>();

        public BackupUpcomingChangesSynchronizer(List<ToothPart> parts)
        {
            foreach (ToothPart part in parts)
            {
                var backup = new ViewerObject();
                backup.CopyMeshFrom(part);
                m_Backups.Add(backup);
            }
        }

        public void Dispose()
        {
            foreach (ViewerObject backup in m_Backups)
                backup.Dispose();
            m_Backups.Clear();
        }
    }
}
