// Stand-in for the CAD host's DentalData.SurgicalGuide.Sleeve (a guide sleeve from the sleeve library, placed on a tooth); not the host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DentalData;

namespace DentalData.SurgicalGuide
{
    public class Sleeve : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The tooth the sleeve is placed on.</summary>
        public Tooth Tooth { get; set; }

        /// <summary>The positions (drill length and handle) the sleeve's library offers.</summary>
        public List<PositionProperty> PossiblePositions { get; } = new List<PositionProperty>();

        /// <summary>The position chosen.</summary>
        public PositionProperty SleevePosition { get; private set; }

        /// <summary>The angle (degrees) of the sleeve's rotation marker; null when it has none.</summary>
        public float? RotationMarkerAngle { get; set; }

        public bool RotationMarkerAngleSpecified => RotationMarkerAngle.HasValue;

        /// <summary>Whether the sleeve has windows (openings in its side).</summary>
        public bool SleeveWindowsSpecified { get; set; }

        /// <summary>Whether the sleeve may be turned about its axis; null when the library does not say.</summary>
        public bool? CanRotate { get; set; }

        /// <summary>The positions offered for the kit (the stand-in's library offers the same ones for every kit and implant).</summary>
        public IList<PositionProperty> GetPossiblePositions(string kitKeyword, ImplantConfig implantConfig)
        {
            return PossiblePositions;
        }

        /// <summary>The position whose offset from the implant's bone level is closest to the offset; null when none has an offset.</summary>
        public static PositionProperty PositionWithSimilarOffset(IList<PositionProperty> positions, float offset)
        {
            PositionProperty best = null;
            foreach (PositionProperty position in positions)
            {
                if (position == null || !position.OffsetSleeveReferenceToImplantBoneLevelSpecified)
                    continue;
                if (best == null || Math.Abs(position.OffsetSleeveReferenceToImplantBoneLevel.Value - offset) < Math.Abs(best.OffsetSleeveReferenceToImplantBoneLevel.Value - offset))
                    best = position;
            }
            return best;
        }

        /// <summary>Sets the position without telling anyone (for a backup put back, or the editor).</summary>
        public void SetSleevePositionForBackupOrEditorOnly(PositionProperty position)
        {
            SleevePosition = position;
        }

        /// <summary>Throws PartLoadingNotAllowedException when the sleeve's library is not in the current library folder; the stand-in's sleeves come from it.</summary>
        public void CheckLibraryIsInCurrentLibDir()
        {
        }

        /// <summary>Takes the sleeve off its tooth (the tooth's configuration no longer holds it).</summary>
        public void RemoveFromTooth()
        {
            if (Tooth?.SurgicalGuideConfiguration != null && Tooth.SurgicalGuideConfiguration.Sleeve == this)
                Tooth.SurgicalGuideConfiguration.Sleeve = null;
            Tooth = null;
        }
    }
}
