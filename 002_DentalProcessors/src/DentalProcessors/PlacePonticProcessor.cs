/*
 * Places a pontic model on a tooth: it decides whether a tooth qualifies, finds a target part and
 * a location on it, resolves a model file and hands the loaded model to PlacePontic.
 * IsApplicableTooth is the gate that sets a priority. FinalizeActionForTooth then searches for a
 * location in three steps: the pressed mouse location, a ray shot onto the gingiva facet from the
 * occlusal side, and an estimated spacer position between neighbours. The file comes from
 * SetOverrideFilename when that was called, otherwise from the library path built by
 * GetDefaultModelFilename, with an open-file dialog as fallback when the file does not exist.
 * Failures are recorded through ProcessorException.AddError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using DentalData;
using JawModeling;
using DentalConfig;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// This class places pontics as a kind of spacers to the model.
    /// </summary>
    public partial class PlacePonticProcessor : IProcessor
    {
        public PlacePonticProcessor()
            : base()
        {
            ControlTypeName = null;
            m_overrideFilename = null;
            MultithreadAction = false;
        }

        /// <summary>
        /// Set by SetOverrideFilename; when non-null it replaces the library path, but a path that
        /// does not exist still leads to the file dialog.
        /// </summary>
        private string m_overrideFilename;

        /// <summary>
        /// returns if a tooth is applicable for this processor in general.
        /// This means, that an apply-button is shown for this tooth.
        /// </summary>
        /// <param name="t">The tooth in question.</param>
        /// <param name="tryTeeth">List of Teeth we try this processor on.
        /// With this list it is possible to add another tooth that is not the primary tooth, but still should be processed.</param>
        /// <param name="toothPriority">A value from 0 (highest) to 100 (lowest) that dictates what 
        /// processor is chosen. The processor with lowest priority will be chosen.</param>
        /// <returns>true if the tooth is applicable. false if tooth is not applicable.</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // The order of checks matters: an existing pontic wins before any other rule, so a
            // tooth that already carries one gets priority 0 and stays applicable.
            if (t == null)
                return false;

            if (t.GetPartsOfTypes(ToothPartTypeCollection.Pontics).Count > 0)
            {
                toothPriority = 0; // highest priority
                return true;
            }

            // toothPriority is overwritten here even when one of the following checks then returns
            // false.
            toothPriority = HighPriority; // high priority

            // The tooth needs at least one part to place on: a gingiva facet, a ridge ring or an
            // ordinary part.
            if (t.GetPartsOfTypes(
                new ToothPartTypeCollection(
                ToothPartType.GingivaFacet,
                ToothPartType.Ridge_Ring,
                ToothPartType.Ordinary)).Count == 0)
                return false;

            if (t.GetPartsOfTypes(GetForbiddenParts()).Count > 0)
                return false;

            if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
                return false;

            // A gingiva facet is enough; without one the tooth must belong to a jaw so that a
            // spacer position between neighbours can be estimated.
            if (t[ToothPartType.GingivaFacet] != null)
                return true;

            if (t.Jaw != null) // spacer postion
                return true;

            return false;
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            var coll = new DentalData.ToothPartTypeCollection(ToothPartTypeCollection.Pontics);
            GC.KeepAlive(this);
            return coll;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            ReconstructionTypeCollection coll = new DentalData.ReconstructionTypeCollection(
                DentalData.ReconstructionType.Rebuilding,
                DentalData.ReconstructionType.ToothrowReplacePonticsRetention);
            return coll; 
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // Works on a local copy so the processor's own StartLocationInfo is not replaced.
            ObjectPartInfo actualStartLocationInfo = this.StartLocationInfo;
            ToothPart gingiva = t[ToothPartType.GingivaFacet];
            ToothPart targetPart = null;

            // 1. Priority: a press mouse button location exists
            if (actualStartLocationInfo != null && !actualStartLocationInfo.LocationGlobal.isNaN_Or_Infinity)
            {
                var tp = actualStartLocationInfo.ViewerObject as ToothPart;
                // Once a gingiva facet exists it is always the target, and a click on another part
                // is moved to the nearest point on the gingiva.
                if (gingiva != null)
                {
                    // localize position on the gingiva facet
                    if (tp != gingiva)
                        actualStartLocationInfo = gingiva.findNearestPoint(actualStartLocationInfo.LocationGlobal);
                    targetPart = gingiva;
                }
                else if (tp != null && ToothPartTypeCollection.Unsegmented.Contains(tp.PartType))
                {
                    // Without a gingiva facet, only an unsegmented clicked part is accepted; any
                    // other click leaves targetPart null and falls through to step 3.
                    targetPart = tp;
                }
            }
            // 2. Priority: a gingiva facet exists, hit it from occlusal direction
            else if (gingiva != null)
            {
                // If the gingiva has no usable occlusal axis, the tooth's axis is tried, then +Z.
                Vec3 axis = gingiva.AxisOcclusal;
                if (axis.isZeroVector || axis.isNaN_Or_Infinity)
                {
                    Tooth gingivaTooth = gingiva.Tooth;
                    if (gingivaTooth != null)
                        axis = gingivaTooth.AxisOcclusal;
                    if (axis.isZeroVector || axis.isNaN_Or_Infinity)
                        axis = new Vec3(0, 0, 1);
                }

                // The ray starts well outside the part: twice its size along the axis plus 0.01,
                // so a size of 5 puts the origin 10.01 from the center, and the ray shoots back
                // toward the center.
                double distance = gingiva.GetSizeInDirection(axis) * 2.0 + 0.01f;
                Vec3 origin = gingiva.GetCenter() + axis * distance;
                Ray ray = new Ray(origin, gingiva.GetCenter() - origin);
                actualStartLocationInfo = gingiva.findRayIntersection(ray, 0.0, double.MaxValue);
                // If the ray misses, the nearest point to the ray origin is used, and failing that
                // an ObjectPartInfo built at the center with the axis.
                if (actualStartLocationInfo == null)
                {
                    actualStartLocationInfo = gingiva.findNearestPoint(ray.Origin);
                    if (actualStartLocationInfo == null)
                        actualStartLocationInfo = new ObjectPartInfo(gingiva, true, gingiva.GetCenter(), axis, -1, -1);
                }
                targetPart = gingiva;
            }

            // 3. Priority: extend location until something is found
            if (targetPart == null || actualStartLocationInfo == null)
            {
                // Step 3 runs when the earlier steps found no target or no location; it prefers an
                // ordinary part over a ridge ring.
                ToothPart gp = t[ToothPartType.Ordinary];
                if (gp == null)
                    gp = t[ToothPartType.Ridge_Ring];

                if (gp != null && t.Jaw != null) // spacer postion
                {
                    Tooth neighMesial = t.MesialNeighbor;
                    Tooth neighDistal = t.DistalNeighbor;
                    // Neighbours without a center are ignored.
                    if (neighMesial != null)
                        if (neighMesial.Center == null)
                            neighMesial = null;
                    if (neighDistal != null)
                        if (neighDistal.Center == null)
                            neighDistal = null;

                    var pos = gp.GetCenter();
                    // With both neighbours, the position is the midpoint of their centers. With
                    // only the distal one, it is 7 along that neighbour's mesial axis from its
                    // center; with only the mesial one, it is 7 against its mesial axis. With no
                    // usable neighbour, the part's own center is kept.
                    if (neighDistal != null)
                    {
                        if (neighMesial != null)
                            pos = (neighMesial.Center.Value + neighDistal.Center.Value) * 0.5;
                        else
                            pos = neighDistal.Center.Value + neighDistal.AxisMesial * 7.0;
                    }
                    else if (neighMesial != null)
                        pos = neighMesial.Center.Value - neighMesial.AxisMesial * 7.0;
                    targetPart = gp;
                    actualStartLocationInfo = gp.findNearestPoint(pos);
                }
            }

            if (targetPart != null && actualStartLocationInfo != null)
            {
                // The override file takes precedence over the default library path.
                string filename = m_overrideFilename == null ? GetDefaultModelFilename(t) : m_overrideFilename;

                // A missing file opens a dialog with Pontic_<tooth number>.eoff preselected;
                // cancelling, or choosing a file that does not exist, records ModelFileNotFound
                // and stops.
                if (filename == null || !File.Exists(filename))
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.FileName = "Pontic_" + t.ToothNumber + ".eoff"; // Default file name
                    dlg.DefaultExt = ".eoff"; // Default file extension
                    dlg.Filter = "Extended OFF format (.eoff)|*.eoff"; // Filter files by extension
                    dlg.Title = ConfigBase.Translation.StringFormat("LoadPonticForTooth", t.ToothNumberForDisplay);

                    // Show open file dialog box
                    if (dlg.ShowDialog() == DialogResult.OK)
                        filename = dlg.FileName;
                    dlg.Dispose();
                    if (filename == null || !File.Exists(filename))
                    {
                        ProcessorException.AddError("ModelFileNotFound: " + filename, t);
                        GC.KeepAlive(this);
                        return;
                    }
                }

                try
                {
                    ToothPart model = new ToothPart(
                         ToothPartType.Pontic,
                         targetPart.Scene, filename);
                    // Old Pontic and Pontic2 parts are removed only after the new model has been
                    // constructed, so a load failure caught below leaves them in place.
                    t.RemovePart(t[ToothPartType.Pontic]);
                    t.RemovePart(t[ToothPartType.Pontic2]);

                    // The loaded model gets fixed axes, X mesial and Z occlusal, before
                    // PlacePontic positions it.
                    model.AxisMesial = new Vec3(1, 0, 0);
                    model.AxisOcclusal = new Vec3(0, 0, 1);

                    // A NaN or infinite location is passed as null rather than as a point.
                    var targetMouseLocation = actualStartLocationInfo.LocationGlobal.isNaN_Or_Infinity ? default(Vec3?) : actualStartLocationInfo.LocationGlobal;
                    string ret = PlacePontic(t, model, targetPart, targetMouseLocation);
                    // A non-null string from PlacePontic is treated as an error message.
                    if (ret != null)
                        ProcessorException.AddError(ret, t);
                }
                catch (Exception)
                {
                    // Any exception from loading or placing is reported as ModelFileLoadFailed,
                    // and the exception itself is dropped.
                    ProcessorException.AddError("ModelFileLoadFailed", t);
                }
                GC.KeepAlive(this);
            }
            else
            {
                // Reached when none of the three steps produced both a target part and a location.
                ProcessorException.AddError("No Target for Pontic found", t);
                GC.KeepAlive(this);
            }
        }

        public void SetOverrideFilename(string s)
        {
            m_overrideFilename = s;
        }

        /// <summary>
        /// Uses the model's own tooth; a null model does nothing, and a model without a tooth
        /// throws.
        /// </summary>
        public static void MoveModelAgainstAntagonist(ToothPart model, double desiredDistanceToAntagonist)
        {
            if (model != null)
            {
                if (model.Tooth == null)
                    throw new Exception(@"MoveModelAgainstAntagonist was called on model without tooth!");

                MoveModelAgainstAntagonist(model, model.Tooth, desiredDistanceToAntagonist);
            }
        }

        string GetDefaultModelFilename(Tooth t)
        {
            // Builds LibDir + \pontics\ + DefaultToothLibrary + jaw folder + position + .eoff.
            // Quadrants below 3 use the upper jaw folder, so quadrant 4, position 6 ends in
            // \lowerjaw\6.eoff.
            string directory = DentalData.Config.ApplicationSettings.LibDir;

            directory += @"\pontics\";
            directory += DentalData.Config.ApplicationSettings.DefaultToothLibrary;
            if (t.Quadrant < 3)
                directory += @"\upperjaw\";
            else
                directory += @"\lowerjaw\";

            directory += t.PositionInQuadrant;

            directory += ".eoff";

            GC.KeepAlive(this);
            return directory;
        }
    }
}
