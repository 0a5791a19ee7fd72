// Stand-in for the CAD host's DentalData.ModelBuilderSettings (the model builder's settings of a jaw: the
// chosen model type, its dies and parameters); not the host's code. Plain data: it keeps what is set.
using System.Collections.Generic;

namespace DentalData
{
    public class ModelBuilderSettings
    {
        /// <summary>The model is a plated model (no dies sawn out).</summary>
        public bool IsPlatedType { get; set; }

        /// <summary>The numbers of the teeth that get a die, or null.</summary>
        public List<int> TeethWithDies { get; set; }

        /// <summary>The teeth that get a die, by number, with the die's kind; or null.</summary>
        public Dictionary<int, string> TeethWithDiesExt { get; set; }

        /// <summary>The model type chosen (its die style, class, planes and parameters); null until chosen.</summary>
        public ModelType ModelType { get; set; }

        /// <summary>An attachment placed on the model, as saved.</summary>
        public class Attachment
        {
            public string library_keyword;

            public bool initially_on_upper_jaw;

            /// <summary>The attachment of the other jaw it belongs with, or null.</summary>
            public Attachment peer;

            /// <summary>The placement in model space.</summary>
            public DentalBaseDotNet.Matrix4 location;

            public ModelType.Attachment model_type_attachment_def;

            public Dictionary<string, double> parameters;
        }

        /// <summary>A mesh the model builder places, moved by the model type's parameters.</summary>
        public class MeshResource
        {
            public ModelType.Translation[] Translations { get; set; }
        }

        /// <summary>The displacement of the translations: each direction times its parameter's value (0 when the parameter is not set).</summary>
        public static DentalBaseDotNet.Vec3 CalculateDisplacementVector(ModelType.Translation[] translations, Dictionary<string, double> parameters)
        {
            DentalBaseDotNet.Vec3 displacement = DentalBaseDotNet.Vec3.Zero;
            foreach (ModelType.Translation translation in translations)
            {
                double value;
                if (parameters != null && translation.ParameterId != null && parameters.TryGetValue(translation.ParameterId, out value))
                    displacement = displacement + translation.Direction * value;
            }
            return displacement;
        }

        /// <summary>The alignment must be done again (null: not known).</summary>
        public bool? alignment_is_invalid { get; set; }

        public List<Attachment> attachments { get; set; }

        /// <summary>The attachments' settings by name.</summary>
        public Dictionary<string, double> attachment_settings { get; set; }

        /// <summary>The model type's parameter values by parameter id.</summary>
        public Dictionary<string, double> ParameterDictionary { get; set; } = new Dictionary<string, double>();

        /// <summary>The transformation applied after the alignment, or null.</summary>
        public DentalBaseDotNet.Matrix4? PostAlignmentTransform { get; set; }

        /// <summary>Only an upper jaw is aligned (it is turned over).</summary>
        public bool SpecialCaseOnlyUpperJaw { get; set; }

        public DentalBaseDotNet.Matrix4 RotationSpecialCaseOnlyUpperJaw { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        /// <summary>The meshes the model builder placed, with what moves them; or null.</summary>
        public Dictionary<ToothPart, MeshResource> MeshResourceDictionary { get; set; }

        private DentalBaseDotNet.CPlane? m_LowerAlignmentPlane;
        private DentalBaseDotNet.CPlane? m_UpperAlignmentPlane;
        private bool? m_HalfJawTracking;

        /// <summary>The alignment's bounding planes of the lower and upper model (null: none), and the half-jaw tracking.</summary>
        public void GetCurrentAlignmentPlanes(out DentalBaseDotNet.CPlane? lowerPlane, out DentalBaseDotNet.CPlane? upperPlane, out bool? halfJawTracking)
        {
            lowerPlane = m_LowerAlignmentPlane;
            upperPlane = m_UpperAlignmentPlane;
            halfJawTracking = m_HalfJawTracking;
        }

        public void SetCurrentAlignmentPlanes(DentalBaseDotNet.CPlane? lowerPlane, DentalBaseDotNet.CPlane? upperPlane, bool? halfJawTracking)
        {
            m_LowerAlignmentPlane = lowerPlane;
            m_UpperAlignmentPlane = upperPlane;
            m_HalfJawTracking = halfJawTracking;
        }

        /// <summary>A text attachment as saved (its anchor and directions in model space).</summary>
        public class TextAttachment
        {
            public string Text;

            public bool IsSubtractive;

            public bool BackplateTextIsSubtractive;

            public bool BackplateEnabled;

            public DentalBaseDotNet.Vec3 BackplateAnchorLocal;

            public double BackplateOutwardExtension;

            /// <summary>A DentalData.TextAttachment.SnapMode.</summary>
            public int BackplateSnapMode;

            public DentalBaseDotNet.Matrix4 BackplateFreeformPlacementTransform;

            public double Size;

            public double Thickness;

            public string Font;

            public DentalBaseDotNet.Vec3 AnchorPoint;

            public DentalBaseDotNet.Vec3 textDir;

            public DentalBaseDotNet.Vec3 textUp;

            public int Alignment;

            public int AlignmentCharacter;
        }

        /// <summary>The boundary curves around a model implant, where the model is cut around it.</summary>
        public class ModelImplantBoundaries
        {
        }

        /// <summary>A lab analog placed in the model for an implant tooth.</summary>
        public class LabAnalogInfo
        {
            public int ToothNumber { get; set; }
        }

        /// <summary>The lab analogs placed; null until the model implant step has run.</summary>
        public List<LabAnalogInfo> LabAnalogs { get; set; }

        /// <summary>Drops the lab analogs of the teeth.</summary>
        public void RemoveImplantInfos(List<Tooth> teeth)
        {
            if (LabAnalogs != null)
                LabAnalogs.RemoveAll(a => teeth.Exists(t => t != null && t.ToothNumber == a.ToothNumber));
        }

        /// <summary>Drops all lab analogs.</summary>
        public void ResetImplantInfo()
        {
            if (LabAnalogs != null)
                LabAnalogs.Clear();
        }

        /// <summary>The numbers of the prepared teeth the model keeps as stumps, or null.</summary>
        public List<int> PreparationsAsStumps { get; set; }

        /// <summary>The alignment's bounding plane of the upper or the lower model; null when there is none.</summary>
        public DentalBaseDotNet.CPlane? GetCurrentAlignmentPlane(bool upper)
        {
            return upper ? m_UpperAlignmentPlane : m_LowerAlignmentPlane;
        }
    }
}
