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
        public string ToothNumberForDisplay => ToothNumber.ToString();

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

        /// <summary>The first part whose type is in the collection, or null (also when no collection is given: a step without input types).</summary>
        public ToothPart GetPartByType(ToothPartTypeCollection types)
        {
            return types == null ? null : Parts.FirstOrDefault(p => types.Contains(p.PartType));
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
            if (!part.HeldByTeeth.Contains(this))
                part.HeldByTeeth.Add(this);
            OnChanged?.Invoke(this, new ChangedEventArgs(part, true));
        }

        /// <summary>Takes the part off the tooth; a null part (no part of a type) is ignored.</summary>
        public void RemovePart(ToothPart part)
        {
            bool removed = Parts.Remove(part);
            part?.HeldByTeeth.Remove(this);
            if (removed)
                part.OnRemovedFromTooth(this);
            if (removed)
                OnChanged?.Invoke(this, new ChangedEventArgs(part, false));
        }

        /// <summary>The parameter's value; 0 when it was never set.</summary>
        public double GetConstructionParam(ConstructionParam param)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : 0.0;
        }

        private readonly Dictionary<ConstructionParam, int> m_Debug_ConstructionParamBackupCounts = new Dictionary<ConstructionParam, int>();

        /// <summary>
        /// The debug count of the parameter's pending backups (DebugConstructionParamBackups): one more before the parameter
        /// is changed, one fewer after (beforeChange false).
        /// </summary>
        public int Debug_UpdateConstructionParamBackupCount(ConstructionParam param, bool beforeChange = true)
        {
            int count;
            m_Debug_ConstructionParamBackupCounts.TryGetValue(param, out count);
            return m_Debug_ConstructionParamBackupCounts[param] = count + (beforeChange ? 1 : -1);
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

        /// <summary>
        /// The tooth's place along the arches (FDI): 18..11 and 21..28 give 1..16, 48..41 and 31..38
        /// give 17..32, so neighbours differ by one; primary teeth (51..85) take the place of the
        /// permanent tooth; other numbers are returned as they are.
        /// </summary>
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber)
        {
            int quadrant = toothNumber / 10, position = toothNumber % 10;
            if (quadrant >= 5 && quadrant <= 8)
                quadrant -= 4;
            if (quadrant < 1 || quadrant > 4 || position < 1 || position > 8)
                return toothNumber;
            switch (quadrant)
            {
                case 1: return 9 - position;
                case 2: return 8 + position;
                case 4: return 25 - position;
                default: return 24 + position;
            }
        }

        /// <summary>Whether the number is an FDI tooth number (quadrant 1-4, position 1-8).</summary>
        public static bool ValidToothNumber(int number)
        {
            return number / 10 >= 1 && number / 10 <= 4 && number % 10 >= 1 && number % 10 <= 8;
        }

        /// <summary>
        /// The tooth's place in the row of teeth round the mouth: upper jaw from 18 (1) to 28 (16), lower jaw from
        /// 38 (101) to 48 (116). The two jaws' rows run in opposite directions, as the callers read them: in rows
        /// of as many teeth, a tooth's antagonist stands at count - 1 - its index.
        /// </summary>
        public static int ArchPosition(int number)
        {
            int quadrant = number / 10, position = number % 10;
            int place = quadrant % 2 == 1 ? 9 - position : 8 + position;
            return quadrant <= 2 ? place : 100 + place;
        }

        /// <summary>The number of the tooth that stands opposite in the other jaw (FDI: quadrant 1 faces 4, 2 faces 3); 0 for tooth 0.</summary>
        public int ToothNumberInAntagonistJaw => ToothNumber / 10 >= 1 && ToothNumber / 10 <= 4 ? (5 - ToothNumber / 10) * 10 + ToothNumber % 10 : 0;

        /// <summary>The neighbour before the tooth in the row of its jaw (ArchPosition): distal in quadrants 1 and 3, mesial in 2 and 4.</summary>
        public Tooth LeftNeighbor => Neighbor(-1);

        /// <summary>The neighbour after the tooth in the row of its jaw.</summary>
        public Tooth RightNeighbor => Neighbor(1);

        private Tooth Neighbor(int step)
        {
            if (Jaw == null || !ValidToothNumber(ToothNumber))
                return null;
            int place = ArchPosition(ToothNumber) + step;
            return Jaw.Teeth.FirstOrDefault(t => ValidToothNumber(t.ToothNumber) && ArchPosition(t.ToothNumber) == place);
        }

        /// <summary>The parameter's value, or null when it was never set.</summary>
        public double? GetConstructionParamOrNullIfNotDefined(ConstructionParam param)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : (double?)null;
        }

        /// <summary>The tooth's centre when it is known (from its model), else null.</summary>
        public DentalBaseDotNet.Vec3? Center { get; set; }

        /// <summary>The neighbour towards the midline (FDI: the same quadrant one number lower, or the first tooth across the midline).</summary>
        public Tooth MesialNeighbor => NeighborByNumber(ToothNumber % 10 == 1 ? (ToothNumber / 10 % 2 == 1 ? ToothNumber + 10 : ToothNumber - 10) : ToothNumber - 1);

        /// <summary>The neighbour away from the midline (FDI: the same quadrant one number higher).</summary>
        public Tooth DistalNeighbor => ToothNumber % 10 >= 8 ? null : NeighborByNumber(ToothNumber + 1);

        private Tooth NeighborByNumber(int number)
        {
            return ToothNumber / 10 < 1 || ToothNumber / 10 > 4 || Jaw == null ? null : Jaw.Teeth.FirstOrDefault(t => t.ToothNumber == number && t != this);
        }

        public List<ToothPart> GetPartsOfTypes(ToothPartTypeCollection types)
        {
            return GetAllPartsByType(types);
        }

        /// <summary>A permanent tooth's FDI number: quadrant 1 to 4, position 1 to 8.</summary>
        public bool HasValidToothNumber => ToothNumber / 10 >= 1 && ToothNumber / 10 <= 4 && ToothNumber % 10 >= 1 && ToothNumber % 10 <= 8;

        /// <summary>Whether the tooth's implant type carries an abutment (its name says so).</summary>
        public bool ImplantTypeHasAbutment => ImplantType.ToString().IndexOf("abutment", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The parameter's value; with useDefault false a parameter that was never set is NaN (its callers test for that).</summary>
        public double GetConstructionParam(ConstructionParam param, bool useDefault)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? value : useDefault ? GetConstructionParam(param) : double.NaN;
        }

        /// <summary>The parameter's value as the enum's member, or the default when it was never set.</summary>
        public T GetConstructionParamAsEnum<T>(ConstructionParam param, T defaultValue) where T : struct
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? (T)System.Enum.ToObject(typeof(T), (int)value) : defaultValue;
        }

        /// <summary>The first part of the given type, or null.</summary>
        public ToothPart GetPartByType(ToothPartType type)
        {
            return this[type];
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

        /// <summary>The reconstruction type the tooth had before a switch, kept from the first switch on; null when never switched.</summary>
        public ReconstructionType? RemovedReconstructionType { get; set; }

        /// <summary>The tooth is one die of a multi-die model.</summary>
        public bool IsMultidie { get; set; }

        /// <summary>
        /// Whether the other tooth stands next to this one in the same jaw (adjacent places along the arch,
        /// across the midline too); what the flag narrows is not known here, so it changes nothing.
        /// </summary>
        public bool IsNeighbor(Tooth other, bool flag)
        {
            return other != null && other != this && ValidToothNumber(ToothNumber) && ValidToothNumber(other.ToothNumber)
                && System.Math.Abs(ArchPosition(ToothNumber) - ArchPosition(other.ToothNumber)) == 1;
        }

        /// <summary>The kinds of teeth by their place in the quadrant.</summary>
        public enum ToothTerminology
        {
            Unknown,
            Incisors,
            Canines,
            Premolars,
            Molars,
        }

        /// <summary>The tooth's kind from its FDI number (1-2 incisors, 3 canine, 4-5 premolars, 6-8 molars); Unknown for other numbers.</summary>
        public ToothTerminology ToothTermilogy
        {
            get
            {
                if (!HasValidToothNumber)
                    return ToothTerminology.Unknown;
                int position = ToothNumber % 10;
                return position <= 2 ? ToothTerminology.Incisors : position == 3 ? ToothTerminology.Canines : position <= 5 ? ToothTerminology.Premolars : ToothTerminology.Molars;
            }
        }

        public bool ContainsPartType(ToothPartType type)
        {
            return this[type] != null;
        }
    
        /// <summary>The tooth's place along its arch, 0-15 from the patient's right; -1 for no FDI tooth number.</summary>
        public int ToothIntervalIndex => ValidToothNumber(ToothNumber) ? (ToothNumber / 10 == 1 || ToothNumber / 10 == 4 ? 8 - ToothNumber % 10 : 7 + ToothNumber % 10) : -1;

        /// <summary>The tooth's mesial axis (towards the arch's middle); NaN until it is known.</summary>
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The quadrant of the FDI number (1-4; 0 for the jaw's tooth).</summary>
        public int Quadrant => ToothNumber / 10;

        /// <summary>The position in the quadrant of the FDI number (1 central incisor to 8 third molar).</summary>
        public int PositionInQuadrant => ToothNumber % 10;

        /// <summary>Whether the abutment top's axis was set (a direction that is not NaN and not zero).</summary>
        public bool AxisAbutmentTopDefined => !AxisAbutmentTop.isNaN_Or_Infinity && !AxisAbutmentTop.isZeroVector;

        /// <summary>The types of the tooth's parts.</summary>
        public ToothPartTypeCollection ToothPartTypes => new ToothPartTypeCollection(Parts.Select(p => p.PartType));

        /// <summary>The tooth is selected by the user.</summary>
        public bool Selected { get; set; }

        /// <summary>The occlusal rim has its grip at this tooth.</summary>
        public bool IsGrip { get; set; }

        /// <summary>The occlusal rim is palatinal at this tooth.</summary>
        public bool IsPalatinal { get; set; }

        private DentalBaseDotNet.Vec3? m_AxisOcclusalForSegmentation;

        /// <summary>The occlusal axis the tooth was segmented with; unless set, its occlusal axis.</summary>
        public DentalBaseDotNet.Vec3 AxisOcclusalForSegmentation
        {
            get { return m_AxisOcclusalForSegmentation ?? AxisOcclusal; }
            set { m_AxisOcclusalForSegmentation = value; }
        }

        /// <summary>Redraws the tooth's axes in the viewer; nothing is drawn here.</summary>
        public void UpdateAxisVisualization()
        {
        }

        /// <summary>The handlers the host calls when the tooth's axes changed (a field: callers combine and remove handlers on it).</summary>
        public OnToothAxesChangedEventHandler OnToothAxesChanged;

        /// <summary>Whether the tooth is on the patient's left (quadrants 2 and 3); null for no FDI tooth number.</summary>
        public bool? IsLeft => ValidToothNumber(ToothNumber) ? ToothNumber / 10 == 2 || ToothNumber / 10 == 3 : (bool?)null;

        public static bool TOOTH_NUMBER_IS_UPPER_JAW(int number)
        {
            return number / 10 == 1 || number / 10 == 2;
        }

        public static bool VALID_TOOTH_NUMBER(int number)
        {
            return ValidToothNumber(number);
        }

        /// <summary>
        /// The buccal (outward) direction, at right angles to the mesial and occlusal directions:
        /// mesial x occlusal on the upper right and lower left, the other way on the other two sides.
        /// </summary>
        public DentalBaseDotNet.Vec3 CalculateAxisBuccal(DentalBaseDotNet.Vec3 mesial, DentalBaseDotNet.Vec3 occlusal)
        {
            DentalBaseDotNet.Vec3 buccal = mesial.Cross(occlusal).GetNormalized();
            return IsUpper == (IsLeft == false) ? buccal : -buccal;
        }

        /// <summary>The tooth's parts of the types, in the order of the type list.</summary>
        public List<ToothPart> GetAllPartsByTypeOrderedByTypeList(ToothPartTypeCollection types)
        {
            return types.Distinct().SelectMany(type => Parts.Where(p => p.PartType == type)).ToList();
        }

        private readonly Dictionary<ConstructionParam, double> m_ConstructionParamMaximums = new Dictionary<ConstructionParam, double>();

        public void SetConstructionParamMaximum(ConstructionParam param, double maximum)
        {
            m_ConstructionParamMaximums[param] = maximum;
        }

        /// <summary>The highest value the user may choose; NaN when none was set.</summary>
        public double GetConstructionParamMaximumOrNaN(ConstructionParam param)
        {
            double value;
            return m_ConstructionParamMaximums.TryGetValue(param, out value) ? value : double.NaN;
        }

        /// <summary>The buccal axis of the tooth (towards the cheek); NaN until defined.</summary>
        public DentalBaseDotNet.Vec3 AxisBuccal { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The implant configurations of the tooth, one per role.</summary>
        public ToothImplantConfigs ImplantConfigs { get; } = new ToothImplantConfigs();

        /// <summary>Whether the tooth of the number is a premolar or a molar (position 4 to 8 in its quadrant).</summary>
        public static bool IsMolarOrPremolar(int toothNumber)
        {
            return toothNumber % 10 >= 4 && toothNumber % 10 <= 8;
        }

        public bool? IsRight => IsLeft.HasValue ? !IsLeft : null;

        /// <summary>Takes the other tooth's reconstruction and implant type and its construction parameters (the given ones, all for null).</summary>
        public void CopyConstructionInformationFromTooth(Tooth other, ConstructionParamCollection parameters)
        {
            ReconstructionType = other.ReconstructionType;
            ImplantType = other.ImplantType;
            foreach (KeyValuePair<ConstructionParam, double> p in other.m_ConstructionParams)
                if (parameters == null || parameters.Contains(p.Key))
                    m_ConstructionParams[p.Key] = p.Value;
        }

        /// <summary>Whether the implant construction is screwed in occlusally; null when not known.</summary>
        public bool? ImplantConstructionOcclusallyScrewed { get; set; }

        /// <summary>Sets the lowest value the user may choose; null removes it.</summary>
        public void SetConstructionParamMinimum(ConstructionParam param, double? minimum)
        {
            if (minimum.HasValue)
                m_ConstructionParamMinimums[param] = minimum.Value;
            else
                m_ConstructionParamMinimums.Remove(param);
        }

        /// <summary>Sets the highest value the user may choose; null removes it.</summary>
        public void SetConstructionParamMaximum(ConstructionParam param, double? maximum)
        {
            if (maximum.HasValue)
                m_ConstructionParamMaximums[param] = maximum.Value;
            else
                m_ConstructionParamMaximums.Remove(param);
        }

        /// <summary>The tooth's implant system as configured from the library; null when it has none.</summary>
        public ImplantLibraryUtility.ImplantConfigSetup ImplantConfigSetup { get; set; }

        /// <summary>The tooth's sleeve, kit and drill protocol for a surgical guide.</summary>
        public DentalData.SurgicalGuide.SurgicalGuideConfiguration SurgicalGuideConfiguration { get; set; } = new DentalData.SurgicalGuide.SurgicalGuideConfiguration();

        /// <summary>Raised when a part is added to the tooth or taken off it.</summary>
        public event ToothPartChangedEventHandler OnChanged;

        /// <summary>Takes every part of the types off the tooth.</summary>
        public void RemoveParts(ToothPartTypeCollection types)
        {
            foreach (ToothPart part in GetAllPartsByType(types))
                RemovePart(part);
        }

        /// <summary>Removes the tooth's parts of the types.</summary>
        public void RemovePartByType(ToothPartTypeCollection types)
        {
            foreach (ToothPart part in GetAllPartsByType(types))
                RemovePart(part);
        }

        /// <summary>Whether the tooth's restoration is screwed onto its implant (screw-retained types and custom abutments with crown).</summary>
        public bool ImplantTypeIsScrewRetained => ImplantType == ImplantType.ScrewRetained || ImplantType == ImplantType.ScrewRetainedCrown
            || ImplantType == ImplantType.ScrewRetainedImplant || ImplantType == ImplantType.CustomAbutmentWithCrown;

        /// <summary>
        /// The tooth's part of the highest level among the abutment's parts (that pass the filter): the
        /// restoration screwed onto the implant (a part marked screw-retained, on a screw-retained tooth,
        /// when asked), else the abutment top, else its bottom or emergence profile part (when asked), else
        /// the abutment support (when asked); null when there is none.
        /// </summary>
        public ToothPart PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(SelectToothPartFunctor filter, bool includeScrewRetained, bool includeBottomAndInterface, bool includeSupport)
        {
            var levels = new List<System.Func<ToothPart, bool>>();
            if (includeScrewRetained && ImplantTypeIsScrewRetained)
                levels.Add(p => p.IsScrewRetained);
            levels.Add(p => ToothPartTypeCollection.AbutmentTopLikePartsThatAreNotScrewRetainedTeeth.Contains(p.PartType));
            if (includeBottomAndInterface)
                levels.Add(p => p.PartType == ToothPartType.AbutmentBottom || p.PartType == ToothPartType.EmergenceProfileInterface);
            if (includeSupport)
                levels.Add(p => p.PartType == ToothPartType.AbutmentSupport);
            foreach (System.Func<ToothPart, bool> level in levels)
            {
                ToothPart part = Parts.FirstOrDefault(p => level(p) && (filter == null || filter(p)));
                if (part != null)
                    return part;
            }
            return null;
        }

        /// <summary>The part made last that this tooth holds alone (no scan data when excluded); null when there is none.</summary>
        public ToothPart PartOfHighestLevelSingleTooth(bool excludeScanData)
        {
            return Parts.LastOrDefault(p => p.Teeth.Count == 1 && !(excludeScanData && ToothPartTypeCollection.ScanData.Contains(p.PartType)));
        }

        /// <summary>The next tooth of the jaw towards the midline, passing over teeth of the given reconstruction types; null when there is none.</summary>
        public Tooth GetNextInMesialDir(ReconstructionTypeCollection skipTypes)
        {
            Tooth next = MesialNeighbor;
            while (next != null && skipTypes.Contains(next.ReconstructionType))
                next = next.MesialNeighbor;
            return next;
        }

        /// <summary>The next tooth of the jaw away from the midline, passing over teeth of the given reconstruction types; null when there is none.</summary>
        public Tooth GetNextInDistalDir(ReconstructionTypeCollection skipTypes)
        {
            Tooth next = DistalNeighbor;
            while (next != null && skipTypes.Contains(next.ReconstructionType))
                next = next.DistalNeighbor;
            return next;
        }

        /// <summary>Takes every part off the tooth.</summary>
        public void RemoveAllParts()
        {
            foreach (ToothPart part in Parts.ToArray())
                RemovePart(part);
        }

        /// <summary>The occlusal axis to segment the tooth with (AxisOcclusalForSegmentation), as a unit vector; NaN when the tooth has none.
        /// Where else the host may estimate it from is not known here, so the flags change nothing.</summary>
        public DentalBaseDotNet.Vec3 GetAxisOcclusalForSegmentationOrNaN(bool flag1, bool flag2, bool flag3)
        {
            DentalBaseDotNet.Vec3 axis = AxisOcclusalForSegmentation;
            return axis.isNaN_Or_Infinity || axis.isZeroVector ? DentalBaseDotNet.Vec3.NaN : axis.GetNormalized();
        }

        /// <summary>The parameter as an enum value; a parameter never set gives the enum's zero value.</summary>
        public T GetConstructionParamAsEnum<T>(ConstructionParam param) where T : struct
        {
            return GetConstructionParamAsEnum(param, default(T));
        }

        /// <summary>The parameter as a whole number; the default when it was never set.</summary>
        public int GetConstructionParamAsInteger(ConstructionParam param, int defaultValue)
        {
            double value;
            return m_ConstructionParams.TryGetValue(param, out value) ? (int)value : defaultValue;
        }

        /// <summary>Tells the tooth's listeners that the part was added (true), taken off (false) or changed (null).</summary>
        public void RaiseOnChanged(ToothPart part, bool? wasAdded, ToothChangedReason reason)
        {
            var args = new ChangedEventArgs(this, part, reason, wasAdded);
            if (m_HeldBackChanges != null)
                m_HeldBackChanges.Add(args);
            else
                OnChanged?.Invoke(this, args);
        }

        /// <summary>The changes held back while a RaiseOnChangedEventLock holds the tooth; null when none does.</summary>
        private List<ChangedEventArgs> m_HeldBackChanges;

        /// <summary>Holds back the teeth's change events while it lives: DestroyAndRaiseOnChangedEventQueue raises the held ones, disposing drops them.</summary>
        public sealed class RaiseOnChangedEventLock : System.IDisposable
        {
            private readonly List<Tooth> m_Teeth = new List<Tooth>();

            public RaiseOnChangedEventLock(List<Tooth> teeth)
            {
                foreach (Tooth t in teeth)
                    if (t.m_HeldBackChanges == null)
                    {
                        t.m_HeldBackChanges = new List<ChangedEventArgs>();
                        m_Teeth.Add(t);
                    }
            }

            /// <summary>Lets the teeth go and raises their held-back changes in order.</summary>
            public void DestroyAndRaiseOnChangedEventQueue()
            {
                foreach (Tooth t in m_Teeth)
                {
                    List<ChangedEventArgs> held = t.m_HeldBackChanges;
                    t.m_HeldBackChanges = null;
                    foreach (ChangedEventArgs args in held)
                        t.OnChanged?.Invoke(t, args);
                }
                m_Teeth.Clear();
            }

            public void Dispose()
            {
                foreach (Tooth t in m_Teeth)
                    t.m_HeldBackChanges = null;
                m_Teeth.Clear();
            }
        }

        /// <summary>The design of the tooth's custom abutment, or null.</summary>
        public AbutmentDesign AbutmentDesign { get; set; }

        /// <summary>Whether the tooth's implant type carries a custom abutment (its name says so).</summary>
        public bool ImplantTypeHasCustomAbutment => ImplantType.ToString().IndexOf("CustomAbutment", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Whether the tooth is joined to its mesial neighbour by a connector.</summary>
        public bool ConnectToMesialNeighbor { get; set; }

        /// <summary>Whether the tooth is joined to its distal neighbour: the distal neighbour's flag towards this tooth.</summary>
        public bool ConnectToDistalNeighbor
        {
            get { return DistalNeighbor?.ConnectToMesialNeighbor ?? false; }
            set
            {
                if (DistalNeighbor != null)
                    DistalNeighbor.ConnectToMesialNeighbor = value;
            }
        }

        /// <summary>The parts this tooth and the other hold both.</summary>
        public List<ToothPart> PartsSharedWith(Tooth other)
        {
            return other == null ? new List<ToothPart>() : Parts.Where(p => other.Parts.Contains(p)).ToList();
        }

        /// <summary>The connector the tooth shares with its mesial neighbour, or null.</summary>
        public ToothPart MesialConnector => PartsSharedWith(MesialNeighbor).FirstOrDefault(p => p.PartType == ToothPartType.Connector);

        /// <summary>The connector the tooth shares with its distal neighbour, or null.</summary>
        public ToothPart DistalConnector => PartsSharedWith(DistalNeighbor).FirstOrDefault(p => p.PartType == ToothPartType.Connector);

        /// <summary>A part (not a connector) the tooth shares with its mesial neighbour, such as a merged bridge, or null.</summary>
        public ToothPart ConnectedToMesialNeighborByExistingConstruction => PartsSharedWith(MesialNeighbor).FirstOrDefault(p => p.PartType != ToothPartType.Connector);

        /// <summary>The tooth's part of the last construction step (the last one added), or null.</summary>
        public ToothPart PartOfHighestLevel => Parts.LastOrDefault();

        /// <summary>
        /// Copies the source parameter (with its minimum, when asked) into the target when the target is unset or NaN; the
        /// given value stands in for a source that is not set (null: nothing is copied). True when a value was copied.
        /// </summary>
        public bool CopyConstructionParamIfNaNOrNotSet(ConstructionParam target, ConstructionParam source, bool withMinimum, double? valueWhenSourceNotSet)
        {
            double? current = GetConstructionParamOrNullIfNotDefined(target);
            if (current.HasValue && !double.IsNaN(current.Value))
                return false;
            double? value = GetConstructionParamOrNullIfNotDefined(source) ?? valueWhenSourceNotSet;
            if (!value.HasValue)
                return false;
            SetConstructionParam(target, value.Value);
            double minimum = GetConstructionParamMinimumOrNaN(source);
            if (withMinimum && !double.IsNaN(minimum))
                SetConstructionParamMinimum(target, minimum);
            return true;
        }

        /// <summary>The lowest value the user may choose; NaN when none was set.</summary>
        public double GetConstructionParamMinimum(ConstructionParam param)
        {
            return GetConstructionParamMinimumOrNaN(param);
        }

        /// <summary>The tooth's parameters with their values.</summary>
        public Dictionary<ConstructionParam, double> ConstructionParameters => m_ConstructionParams;

        public bool ToothNumberIsMolarOrPremolar => IsMolarOrPremolar(ToothNumber);

        /// <summary>The tooth with the teeth joined to it by connectors (ConnectToMesialNeighbor), in order along the arch.</summary>
        public ToothList GetBridge(bool includeTeethWithoutConnector)
        {
            var bridge = new ToothList { this };
            for (Tooth t = this; t.ConnectToMesialNeighbor && t.MesialNeighbor != null && !bridge.Contains(t.MesialNeighbor); t = t.MesialNeighbor)
                bridge.Insert(0, t.MesialNeighbor);
            for (Tooth t = this; t.DistalNeighbor != null && t.DistalNeighbor.ConnectToMesialNeighbor && !bridge.Contains(t.DistalNeighbor); t = t.DistalNeighbor)
                bridge.Add(t.DistalNeighbor);
            return bridge;
        }

        /// <summary>The axis along which a telescope crown of the tooth is inserted; NaN until set.</summary>
        public DentalBaseDotNet.Vec3 AxisTelescope { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The tooth's neighbours on both sides that are in the jaw, missing teeth among them.</summary>
        public List<Tooth> LeftRightNeighborAlsoReturnMissingTooth => new[] { LeftNeighbor, RightNeighbor }.Where(t => t != null).ToList();

        /// <summary>The other quadrant of the same jaw (1 and 2, 3 and 4).</summary>
        public int OpposedQuadrant => Quadrant % 2 == 1 ? Quadrant + 1 : Quadrant - 1;

        /// <summary>Takes the tooth's connectors off it and off the teeth that share them.</summary>
        public void RemoveConnectors()
        {
            foreach (ToothPart connector in GetAllPartsByType(ToothPartType.Connector))
                foreach (Tooth t in connector.HeldByTeeth.ToList())
                    t.RemovePart(connector);
        }

        /// <summary>Whether the gingiva of the tooth was prepared for the gingiva mask.</summary>
        public bool PreconditionedGingiva { get; set; }

        public static int GetQuadrant(int toothNumber)
        {
            return toothNumber / 10;
        }

        public static int GetPositionInQuadrant(int toothNumber)
        {
            return toothNumber % 10;
        }

        /// <summary>The movement of the tooth's jaw (the articulator's) now; the identity while the jaw rests.</summary>
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        public string Material { get; set; }

        /// <summary>The material of the tooth's thimble crown; null when none is chosen (then Material counts).</summary>
        public string MaterialThimbleCrown { get; set; }

        public string MaterialName { get; set; }

        public string MaterialProstheticGingiva { get; set; }

        public string MaterialNameProstheticGingiva { get; set; }

        public string MaterialProstheticMonoblock { get; set; }

        public string MaterialNameProstheticMonoblock { get; set; }

        public string MaterialProstheticTooth { get; set; }

        public string MaterialNameProstheticTooth { get; set; }

        public string MaterialProstheticBaseWithTeeth { get; set; }

        public string MaterialNameProstheticBaseWithTeeth { get; set; }

        /// <summary>The tooth's colours by keyword (the colour chosen, and the one selected in the selection).</summary>
        public Dictionary<string, string> ToothColorsByKeywords { get; } = new Dictionary<string, string>();

        public Dictionary<string, string> ToothColorsByKeywordsSelection { get; } = new Dictionary<string, string>();

        public void SetToothColorByKeyword(string keyword, string color, bool selection)
        {
            (selection ? ToothColorsByKeywordsSelection : ToothColorsByKeywords)[keyword] = color;
        }

        public string ToothColor { get; set; }

        public string ToothColorSelection { get; set; }

        public string RenderEffectMaterialName { get; set; }

        /// <summary>The number one place towards the midline in the same quadrant (position 0 is no tooth).</summary>
        public static int TOOTH_NUMBER_PREV(int toothNumber)
        {
            return toothNumber - 1;
        }

        /// <summary>The number one place away from the midline in the same quadrant (position 9 is no tooth).</summary>
        public static int TOOTH_NUMBER_NEXT(int toothNumber)
        {
            return toothNumber + 1;
        }

        /// <summary>The reconstruction type the dental project gave the tooth, or null.</summary>
        public ReconstructionType? DentalProjectReconstructionType { get; set; }

        /// <summary>The insertion axis of a part of several teeth: the mean of its teeth's insertion axes (normalized); NaN when none is defined.</summary>
        /// <summary>The mean of the teeth's defined insertion axes, normalized; NaN when none is defined.</summary>
        public static DentalBaseDotNet.Vec3 AxisInsertionForBridge(List<Tooth> teeth)
        {
            var sum = new DentalBaseDotNet.Vec3(0, 0, 0);
            foreach (Tooth t in teeth ?? new List<Tooth>())
                if (t.AxisInsertionDefined)
                    sum = sum + t.AxisInsertion.GetNormalized();
            return sum.isZeroVector ? DentalBaseDotNet.Vec3.NaN : sum.GetNormalized();
        }

        public static DentalBaseDotNet.Vec3 AxisInsertionForBridge(ToothPart part)
        {
            var sum = new DentalBaseDotNet.Vec3(0, 0, 0);
            foreach (Tooth t in part?.HeldByTeeth ?? new List<Tooth>())
                if (t.AxisInsertionDefined)
                    sum = sum + t.AxisInsertion.GetNormalized();
            return sum.isZeroVector ? DentalBaseDotNet.Vec3.NaN : sum.GetNormalized();
        }

        /// <summary>Sets the parameter; null takes it off the tooth.</summary>
        public void SetConstructionParam(ConstructionParam param, double? value)
        {
            if (value.HasValue)
                SetConstructionParam(param, value.Value);
            else
                m_ConstructionParams.Remove(param);
        }
    }
}
