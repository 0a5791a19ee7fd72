// Stand-in for the CAD host's tooth (DentalData.Tooth): number, reconstruction, parts and
// construction parameters; not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class Tooth
    {
        private readonly Dictionary<ConstructionParam, double> m_ConstructionParams = new Dictionary<ConstructionParam, double>();

        public Tooth(int toothNumber)
        {
            ToothNumber = toothNumber;
        }

        /// <summary>FDI number (11-48); 0 for the tooth that stands for the whole jaw.</summary>
        public int ToothNumber { get; set; }

        /// <summary>The number as shown to the user (FDI here).</summary>
        public int ToothNumberForDisplay => ToothNumber;

        public Jaw Jaw { get; set; }

        public ReconstructionType ReconstructionType { get; set; }

        public ImplantType ImplantType { get; set; }

        public ImplantType? RemovedImplantType { get; set; }

        public List<ToothPart> Parts { get; } = new List<ToothPart>();

        /// <summary>FDI quadrants 1 and 2 are upper, 3 and 4 lower; null for tooth 0.</summary>
        public bool? IsUpper
        {
            get
            {
                int quadrant = ToothNumber / 10;
                if (quadrant < 1 || quadrant > 4)
                    return null;
                return quadrant <= 2;
            }
        }

        /// <summary>The first part of the given type, or null.</summary>
        public ToothPart this[ToothPartType type] => Parts.FirstOrDefault(p => p.PartType == type);

        /// <summary>The first part whose type is in the collection, or null.</summary>
        public ToothPart GetPartByType(ToothPartTypeCollection types)
        {
            return Parts.FirstOrDefault(p => types.Contains(p.PartType));
        }

        public List<ToothPart> GetAllPartsByType(ToothPartType type)
        {
            return Parts.Where(p => p.PartType == type).ToList();
        }

        public List<ToothPart> GetAllPartsByType(ToothPartTypeCollection types)
        {
            return Parts.Where(p => types.Contains(p.PartType)).ToList();
        }

        public void AddPart(ToothPart part)
        {
            if (!Parts.Contains(part))
                Parts.Add(part);
            if (!part.Teeth.Contains(this))
                part.Teeth.Add(this);
        }

        public void RemovePart(ToothPart part)
        {
            Parts.Remove(part);
            part.Teeth.Remove(this);
        }

        /// <summary>The parameter's value; 0 when it was never set.</summary>
        public double GetConstructionParam(ConstructionParam param)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : 0.0;
        }

        public void SetConstructionParam(ConstructionParam param, double value)
        {
            m_ConstructionParams[param] = value;
        }

        public override string ToString()
        {
            return $"tooth {ToothNumber} ({ReconstructionType})";
        }

        /// <summary>Takes every part of the given type off the tooth.</summary>
        public void RemovePartByType(ToothPartType type)
        {
            foreach (ToothPart part in GetAllPartsByType(type))
                RemovePart(part);
        }

        /// <summary>The parameter's value; with useDefault false a parameter that was never set is NaN.</summary>
        public double GetConstructionParam(ConstructionParam param, bool useDefault)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : useDefault ? 0.0 : double.NaN;
        }

        /// <summary>The tooth's centre when it is known (from its model), else null.</summary>
        public DentalBaseDotNet.Vec3? Center { get; set; }

        public DentalBaseDotNet.Vec3 AxisInsertion { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The neighbour towards the midline (FDI: the same quadrant one number lower, or the first tooth across the midline).</summary>
        public Tooth MesialNeighbor => Neighbor(ToothNumber % 10 == 1 ? (ToothNumber / 10 % 2 == 1 ? ToothNumber + 10 : ToothNumber - 10) : ToothNumber - 1);

        /// <summary>The neighbour away from the midline (FDI: the same quadrant one number higher).</summary>
        public Tooth DistalNeighbor => ToothNumber % 10 >= 8 ? null : Neighbor(ToothNumber + 1);

        private Tooth Neighbor(int number)
        {
            return ToothNumber / 10 < 1 || ToothNumber / 10 > 4 || Jaw == null ? null : Jaw.Teeth.FirstOrDefault(t => t.ToothNumber == number && t != this);
        }

        public List<ToothPart> GetPartsOfTypes(ToothPartTypeCollection types)
        {
            return GetAllPartsByType(types);
        }

        public bool? IsLower => IsUpper.HasValue ? !IsUpper : null;

        public bool IsPart(ToothPart part)
        {
            return Parts.Contains(part);
        }

        /// <summary>The implant chosen for this tooth, or null when it has none.</summary>
        public ImplantConfig ImplantConfig { get; set; }

        public DentalBaseDotNet.Vec3 AxisAbutmentTop { get; set; } = DentalBaseDotNet.Vec3.NaN;

        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>Set when the tooth's screw channel is defined by hand instead of from the implant library.</summary>
        public bool ImplantTypeForManualScrewChannelDefinition { get; set; }

        /// <summary>The tooth at the same place in the other quadrant of the same jaw (11 and 21, 36 and 46), or null.</summary>
        public Tooth ToothInOpposedQuadrant
        {
            get
            {
                int quadrant = ToothNumber / 10;
                if (quadrant < 1 || quadrant > 4 || Jaw == null)
                    return null;
                int opposed = (quadrant % 2 == 1 ? quadrant + 1 : quadrant - 1) * 10 + ToothNumber % 10;
                return Jaw.Teeth.FirstOrDefault(t => t.ToothNumber == opposed);
            }
        }

        /// <summary>The neighbour on the patient's left: mesial in the right quadrants (1, 4), distal in the left ones (2, 3).</summary>
        public Tooth LeftNeighbor => ToothNumber / 10 == 1 || ToothNumber / 10 == 4 ? MesialNeighbor : DistalNeighbor;

        /// <summary>The neighbour on the patient's right.</summary>
        public Tooth RightNeighbor => ToothNumber / 10 == 1 || ToothNumber / 10 == 4 ? DistalNeighbor : MesialNeighbor;

        /// <summary>The number of the tooth that stands opposite in the other jaw (FDI: quadrant 1 faces 4, 2 faces 3); 0 for tooth 0.</summary>
        public int ToothNumberInAntagonistJaw => ToothNumber / 10 >= 1 && ToothNumber / 10 <= 4 ? (5 - ToothNumber / 10) * 10 + ToothNumber % 10 : 0;
    }
}
