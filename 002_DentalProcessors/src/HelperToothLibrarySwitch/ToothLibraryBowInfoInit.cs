using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalProcessors;

namespace HelperToothLibrarySwitch
{
    public partial class ToothLibraryBowInfo
    {
        /// <summary>
        /// Takes the library's bow of the jaw (lowerjaw.xml or upperjaw.xml in its bow folder): for each tooth, by its ID, the centre and
        /// the mesial, buccal and occlusal axes of its model's place in the bow, and the jaw's mean occlusal axis. False (the data stays
        /// NaN) when the library has no bow. The reference bow is shown only in the viewer (showReferenceBow); nothing is drawn here.
        /// </summary>
        public bool Init(bool showReferenceBow)
        {
            string bowFile = LoadToothmodelProcessor.GetBowDirectory(m_ToothLibraryName) + (m_forLowerJaw ? "lowerjaw.xml" : "upperjaw.xml");
            ToothBow bow = System.IO.File.Exists(bowFile) ? ToothBow.LoadFromFile(bowFile) : null;
            if (bow == null)
                return false;
            m_centers = new List<Vec3>();
            m_mesialAxes = new List<Vec3>();
            m_buccalAxes = new List<Vec3>();
            m_occlusalAxes = new List<Vec3>();
            for (int id = 0; id <= 15; id++)
            {
                m_centers.Add(Vec3.NaN);
                m_mesialAxes.Add(Vec3.NaN);
                m_buccalAxes.Add(Vec3.NaN);
                m_occlusalAxes.Add(Vec3.NaN);
            }
            Vec3 occlusalSum = new Vec3(0, 0, 0);
            foreach (ModelTooth mt in bow.ModelTeeth)
            {
                int id = GetIDForTooth(new Tooth(mt.Number));
                if (id < 0 || id > 15)
                    continue;
                m_centers[id] = mt.Placement.Mult(new Vec3(0, 0, 0));
                m_mesialAxes[id] = mt.Placement.MultDirMatrix(Vec3.AxisX).GetNormalized();
                m_buccalAxes[id] = mt.Placement.MultDirMatrix(Vec3.AxisY).GetNormalized();
                m_occlusalAxes[id] = mt.Placement.MultDirMatrix(Vec3.AxisZ).GetNormalized();
                occlusalSum = occlusalSum + m_occlusalAxes[id];
            }
            m_occlusalAvrForJaw = occlusalSum.GetNormalized();
            return true;
        }
    }
}
