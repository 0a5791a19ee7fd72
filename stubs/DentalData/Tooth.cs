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

        public bool? IsLower => IsUpper.HasValue ? !IsUpper : null;

        public bool IsPart(ToothPart part)
        {
            return Parts.Contains(part);
        }

        /// <summary>The implant chosen for this tooth, or null when it has none.</summary>
        public ImplantConfig ImplantConfig { get; set; }

        public DentalBaseDotNet.Vec3 AxisInsertion { get; set; } = DentalBaseDotNet.Vec3.NaN;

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

        /// <summary>The parameter's value, or null when it was never set.</summary>
        public double? GetConstructionParamOrNullIfNotDefined(ConstructionParam param)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : (double?)null;
        }

        /// <summary>The parameter's value when it was set on the tooth, else null (the stand-in keeps no defaults, so includeDefault changes nothing).</summary>
        public double? GetConstructionParamIfSet(ConstructionParam param, bool includeDefault = false)
        {
            return GetConstructionParamOrNullIfNotDefined(param);
        }

        private readonly Dictionary<ConstructionParam, double> m_ConstructionParamMinimums = new Dictionary<ConstructionParam, double>();

        public void SetConstructionParamMinimum(ConstructionParam param, double minimum)
        {
            m_ConstructionParamMinimums[param] = minimum;
        }

        /// <summary>The lowest value the user may choose; NaN when none was set.</summary>
        public double GetConstructionParamMinimumOrNaN(ConstructionParam param)
        {
            double value;
            return m_ConstructionParamMinimums.TryGetValue(param, out value) ? value : double.NaN;
        }

        public bool AxisInsertionDefined => !AxisInsertion.isNaN_Or_Infinity && !AxisInsertion.isZeroVector;

        /// <summary>The axis of an endo crown's post; NaN until defined.</summary>
        public DentalBaseDotNet.Vec3 AxisEndoCrownPost { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The insertion axis of a hybrid (thimble) crown's bottom; NaN until defined.</summary>
        public DentalBaseDotNet.Vec3 AxisHybridCrownBottom { get; set; } = DentalBaseDotNet.Vec3.NaN;
    }
}
