// Stand-in for the CAD host's DentalData.ModelAttachmentLibraryEntry (one attachment of the attachment library: its
// components, control points, parameters and placement rules, as read from the library); not the host's code. Plain data.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class ModelAttachmentLibraryEntry
    {
        public enum JawType
        {
            Both,
            Upper,
            Lower,
        }

        public string Keyword { get; set; }

        /// <summary>The name shown to the user.</summary>
        public string DisplayInformation { get; set; }

        /// <summary>The library folder of the entry.</summary>
        public string FullDirectoryName { get; set; }

        public Component[] Components { get; set; } = new Component[0];

        public ControlPoint[] ControlPoints { get; set; }

        /// <summary>The parameters and their default values.</summary>
        public Dictionary<string, double> Parameters { get; set; } = new Dictionary<string, double>();

        public PlacementType Placement { get; set; }

        /// <summary>What a component's mesh is made of (the radius and height of its shape, mm).</summary>
        public abstract class MeshSource
        {
            public double Radius { get; set; }

            public double Height { get; set; }
        }

        /// <summary>A round tube.</summary>
        public class Tube : MeshSource
        {
        }

        /// <summary>A four-sided prism.</summary>
        public class Prism : MeshSource
        {
        }

        /// <summary>A move of a control point or component by a parameter: the direction times the parameter's value.</summary>
        public class Transform
        {
            public string ParameterId { get; set; }

            public Vec3 Direction { get; set; }

            /// <summary>The parameters the move reads.</summary>
            public IEnumerable<string> GetDependencies()
            {
                return ParameterId != null ? new[] { ParameterId } : new string[0];
            }
        }

        public class Component
        {
            public enum MethodType
            {
                Additive,
                Subtractive,
            }

            /// <summary>Unique among the components of the library (for components that may exist once).</summary>
            public string UniqueId { get; set; }

            public MethodType Method { get; set; }

            public JawType ForceJaw { get; set; }

            /// <summary>The layer the component is forced onto (a DentalData.Layer), or 0.</summary>
            public int ForceLayer { get; set; }

            /// <summary>Whether the attachment may have the component several times.</summary>
            public bool MultiInstance { get; set; }

            public MeshSource Mesh { get; set; }

            /// <summary>The moves of the component within its attachment.</summary>
            public Transform[] Transforms { get; set; }

            public DentalConfig.ColorDefinition Material { get; set; }

            public DentalConfig.ColorDefinition MaterialSelected { get; set; }

            public MouseColliderState MouseColliderState { get; set; }

            public MouseColliderState MouseColliderStateWhenSelected { get; set; }

            public DentalConfig.RenderEffectSettings.RenderEffectSettings RenderEffect { get; set; }

            public DentalConfig.RenderEffectSettings.RenderEffectSettings RenderEffectSelected { get; set; }

            public double? StippleTransparency { get; set; }
        }

        public class ControlPoint
        {
            public string Name { get; set; }

            /// <summary>The point in the attachment's frame, or null.</summary>
            public Vec3? Location { get; set; }

            /// <summary>The colour (HTML) of the ball that shows the point, or null for none.</summary>
            public string Color { get; set; }

            /// <summary>The colour (HTML) of the arrow that shows the point's direction, or null for none.</summary>
            public string ArrowColor { get; set; }

            public double Radius { get; set; }

            public Transform[] Transforms { get; set; }
        }

        public class PlacementType
        {
            public class Constraint
            {
                public enum TypeEnum
                {
                    TranslationX,
                    TranslationY,
                    TranslationZ,
                    Rotation1,
                    Rotation2,
                    Rotation3,
                    Rotation1Flip3D,
                    Rotation2Flip3D,
                    Rotation3Flip3D,
                    Translation3D,
                    Rigid3D,
                    Rigid3DScale,
                    Rigid3DFlip,
                    StickToModelTop,
                    StickToModelSide,
                }

                public TypeEnum Type { get; set; }
            }

            public Constraint[] Constraints { get; set; }

            /// <summary>A rotation of one placed attachment turns all of its kind.</summary>
            public bool GroupAll { get; set; }
        }
    }
}
