/*
 * Builds the content of a prosthetic tooth-set report for a jaw: a text block of library data for
 * each set and, optionally, a rendered image of the set's parts. PrepareAction has to run before
 * the geometry steps, because it stores the occlusal-plane normal that
 * ApproximateViewAxesFromToothPartSet reads and initialises the background scene.
 * PrepareContentCalls returns one content delegate for each set found among the applicable teeth,
 * and CreateReport passes the finished content to ProstheticReportingHelper. The public helpers
 * copy parts into a scene, derive view axes, render an image and compose text. Their per-part
 * loops poll WatchDog and throw UserBreakException when cancellation is pending.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Tuple = System.Tuple<DentalHelperLib.ProstheticReportingHelper.TypeOfSet, string, System.Drawing.Image>;

namespace DentalProcessors
{
    /// <summary>
    /// Class for handling the Prosthetics Reporting
    /// </summary>
    public partial class ProstheticReportingProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Shared by all instances: 0 means not yet checked, 1 means a check was started but did
        /// not pass, and 2 means it passed. The check therefore runs at most once per process for
        /// GetApplicableTeeth.
        /// </summary>
        private static int s_applicableTeethDongleCheckState;

        /// <summary>
        /// Same three-state scheme as s_applicableTeethDongleCheckState, but kept separately so
        /// GetForbiddenParts runs its own one-time check.
        /// </summary>
        private static int s_forbiddenPartsDongleCheckState;

        /// <summary>
        /// Unit normal of the occlusal plane set by PrepareAction, or Vec3.NaN when no plane was
        /// stored. ApproximateViewAxesFromToothPartSet tests it with isNaN_Or_Infinity to decide
        /// how to get the up axis.
        /// </summary>
        private Vec3 m_occlusalPlaneNormal;

        /// <summary>
        /// Initialised on the first PrepareAction only and released in Dispose(true).
        /// </summary>
        private readonly TemporaryOrBackgroundThreadScene m_backgroundScene;

        /// <summary>
        /// Each line is a translated label, three spaces and a value, and the set type is followed
        /// by a blank line. For example, set type PosteriorLeft and uid "A1" give "&lt;label&gt;
        /// PosteriorLeft", an empty line, then "&lt;label&gt;   A1" and three more label lines.
        /// </summary>
        private static string SetText(ProstheticReportingHelper.TypeOfSet typeOfSet, string uid, string supplier,
                                       string series, string name)
        {
            var s = ConfigBase.Translation["ProstheticReportingProcessor.ProstheticToothSetType"];

            var t = $"{s}   {typeOfSet}" + Environment.NewLine + Environment.NewLine;

            s = ConfigBase.Translation["ProstheticReportingProcessor.UniqueIdentifier"];
            t += $"{s}   {uid}" + Environment.NewLine;
            s = ConfigBase.Translation["ProstheticReportingProcessor.Supplier"];
            t += $"{s}   {supplier}" + Environment.NewLine;
            s = ConfigBase.Translation["ProstheticReportingProcessor.Series"];
            t += $"{s}   {series}" + Environment.NewLine;
            s = ConfigBase.Translation["ProstheticReportingProcessor.Name"];
            t += $"{s}   {name}" + Environment.NewLine;

            return t;
        }

        /// <summary>
        /// When set and CancellationPending is true, every per-part loop in this class throws
        /// UserBreakException at the start of the next part.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog { get; set; }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Inactive without Dongle.
            if (s_applicableTeethDongleCheckState == 0)
            {
                // The state moves to 1 before the check. If the check fails, or throws, it stays
                // at 1, so every later call returns an empty list without checking again.
                s_applicableTeethDongleCheckState = 1;
                if (!DongleHelper.DongleActivatorCheckSyncT(9, 0))
                {
                    DongleHelper.HandleMissingDongle();
                    return new List<Tooth>();
                }
                s_applicableTeethDongleCheckState = 2;
            }
            else if (s_applicableTeethDongleCheckState == 1)
                return new List<Tooth>();

            // Every tooth the base returns must carry an UpperProstheticModelAnalysis part
            // produced by ProstheticModelAnalysisProcessor. One tooth without it empties the whole
            // result rather than only dropping that tooth.
            var applicApplicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            foreach (var tooth in applicApplicableTeeth)
            {
                ToothPart modelAnalysis = tooth[ToothPartType.UpperProstheticModelAnalysis];

                if (modelAnalysis == null)
                    return new List<Tooth>();

                if (!modelAnalysis.GetProcessorsUsed(typeof(ProstheticModelAnalysisProcessor)))
                    return new List<Tooth>();
            }

            // Overwrites priority with 0 only when this setting is on; otherwise the value from
            // the base call stands.
            if (Config.ApplicationSettings.TotalProsthesisProstheticReportingCreateReportAfterPartsHaveBeenMerged)
                priority = 0;

            return applicApplicableTeeth;
        }

        /// <summary>
        /// PrepareAction
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            using (ProstheticModelAnalysisData analysisData = new ProstheticModelAnalysisData(GetScene(), GetJaw(),
                                                                                               base
                                                                                                  .ApplicapleTeethAreLowerOrUpper)
            )
            {
                // The occlusal plane is read from mesh metadata stored on the scene. An absent
                // plane is recorded as NaN instead of leaving the previous normal in place.
                analysisData.RestoreFromMeshMetaData();
                if (analysisData.OcclusalPlane.HasValue)
                    m_occlusalPlaneNormal = analysisData.OcclusalPlane.Value.Normal.GetNormalized();
                else
                    m_occlusalPlaneNormal = Vec3.NaN;

                // Returning here still disposes analysisData through the using block. Colour and
                // overlay settings are applied only on the first initialisation.
                if (m_backgroundScene.IsInitialized)
                    return;
                m_backgroundScene.Initialize();
                m_backgroundScene.BackColor = Config.ColorParams.GetColor("PDF2DImageBackground");
                m_backgroundScene.ShowAxesInOverlay = false;
            }
        }

        #region ...  Retrieve data ...

        /// <summary>
        /// Returns a GroupSet of existent input parts needed for the
        /// calculation
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PostProcessedPart);
        }

        /// <summary>
        /// Returns a GroupSet of existent parts which may be modified
        /// in the calculation
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PostProcessedPart);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Inactive without Dongle.
            if (s_forbiddenPartsDongleCheckState == 0)
            {
                // Mirrors the gate in GetApplicableTeeth: a failed or unfinished check forbids all
                // parts, and a passed check forbids none.
                s_forbiddenPartsDongleCheckState = 1;
                if (!DongleHelper.DongleActivatorCheckSyncT(9, 0))
                {
                    DongleHelper.HandleMissingDongle();
                    return ToothPartTypeCollection.All;
                }
                s_forbiddenPartsDongleCheckState = 2;
            }
            else if (s_forbiddenPartsDongleCheckState == 1)
                return ToothPartTypeCollection.All;

            return ToothPartTypeCollection.None;
        }

        #endregion

        /// <summary>
        /// Starts from a default OBox3 and grows it by each part's box in the frame given by x and
        /// z. An empty list returns the default box unchanged.
        /// </summary>
        public static OBox3 GetCombinedBoundingBoxO_XY(Vec3 x, Vec3 z, List<ToothPart> vo)
        {
            OBox3 result = new OBox3();

            foreach (var part in vo)
            {
                OBox3 partBox = part.GetBoundingBoxO_XY(z, x);

                result.ExtendBy(partBox, false);
            }

            return result;
        }

        /// <summary>
        /// The up axis is the stored occlusal normal when one is valid. Otherwise it is the sum of
        /// the parts' occlusal axes, added with +1 for lower parts and -1 for upper or unknown
        /// ones. The view direction adds every part's buccal axis to the caller's incoming value,
        /// which is then projected onto the plane normal to up and normalised.
        /// </summary>
        public void ApproximateViewAxesFromToothPartSet(
            ProstheticReportingHelper.TypeOfSet typeOfSet,
            List<ToothPart> toothParts,
            ref Vec3 axisRight,
            ref Vec3 axisUp,
            ref Vec3 viewDirection
        )
        {
            // True means no valid stored normal exists, so the loop below has to build axisUp from
            // the parts.
            bool threatAxisUpSuccessFully = false;

            if (!m_occlusalPlaneNormal.isNaN_Or_Infinity)
                axisUp = m_occlusalPlaneNormal;
            else
            {
                threatAxisUpSuccessFully = true;
                axisUp = Vec3.Zero;
            }

            foreach (var part in toothParts)
            {
                if (WatchDog != null && WatchDog.CancellationPending)
                    throw new UserBreakException();

                viewDirection += part.Tooth.AxisBuccal;

                if (threatAxisUpSuccessFully)
                    axisUp += part.AxisOcclusal * ((part.IsLower ?? false) ? 1 : -1);
            }

            axisUp.Normalize();

            // Removes the component along axisUp, so the view direction and up axis are
            // perpendicular before the cross products.
            viewDirection = viewDirection.ProjectThisVectorOnPlaneWithGivenNormal(axisUp).GetNormalized();

            // For AnteriorLower the view direction is reversed, and the cross order is swapped to
            // match. Since (-v)×up equals up×v, axisRight comes out the same as in the other
            // branch; only the view direction flips.
            if (typeOfSet == ProstheticReportingHelper.TypeOfSet.AnteriorLower)
            {
                viewDirection *= -1;
                axisRight = viewDirection.Cross(axisUp).GetNormalized();
            }
            else
                axisRight = axisUp.Cross(viewDirection).GetNormalized();
        }

        /// <summary>
        /// Keeps post-processed parts of the jaw whose tooth-set identifier matches typeOfSet. The
        /// order of AllPartsOfType is preserved.
        /// </summary>
        public static List<ToothPart> GetPartsOfGivenType(Jaw jaw, ProstheticReportingHelper.TypeOfSet typeOfSet)
        {
            List<ToothPart> foundParts = new List<ToothPart>();

            foreach (var part in jaw.AllPartsOfType(ToothPartType.PostProcessedPart))
            {
                if (part.HasToothSetUniqueIdentifier(typeOfSet))
                    foundParts.Add(part);
            }

            return foundParts;
        }

        /// <summary>
        /// Returns an empty list when scene or jaw is null. A cancellation part-way leaves the
        /// parts already copied attached to their teeth.
        /// </summary>
        public List<ToothPart> CopyToothPartsIntoScene(Scene scene, ProstheticReportingHelper.TypeOfSet typeOfSet, Jaw jaw,
                                                        List<ToothPart> toothParts)
        {
            List<ToothPart> copiedToothParts = new List<ToothPart>();

            if (scene != null && jaw != null)
            {
                foreach (var part in toothParts)
                {
                    if (WatchDog != null && WatchDog.CancellationPending)
                        throw new UserBreakException();

                    // Each copy is a new post-processed part in the target scene, made invisible
                    // and fully opaque, so the source parts are left untouched.
                    ToothPart copyPart = new ToothPart(ToothPartType.PostProcessedPart, scene);
                    copyPart.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(part);

                    copyPart.Visible = false;
                    copyPart.Opacity = 1.0;

                    // Teeth are matched by number, so copies of parts on the same tooth end up
                    // under one tooth in the target jaw.
                    Tooth copyTooth = jaw.GetOrCreateByNumber(part.Tooth.ToothNumber);
                    copyTooth.CopyConstructionInformationFromTooth(part.Tooth, null);

                    // Serialises AddPart against any other code that locks the same scene object.
                    lock (scene)
                        copyTooth.AddPart(copyPart);

                    if (RenderEffectProvider.TruSmileEnabled)
                        RenderEffectProvider.ApplyTruSmile(copyPart, true, true);

                    copiedToothParts.Add(copyPart);
                }

                return copiedToothParts;
            }

            return copiedToothParts;
        }

        public string GenerateTextForToothSet(ProstheticReportingHelper.TypeOfSet typeOfSet,
                                               List<ToothPart> toothParts)
        {
            // Takes the identifier of the last part in an unbroken run of parts that have one. The
            // first part without one ends the search. For example, identifiers A, A, empty, B
            // yield A, and an empty first part yields null.
            string identifierOfToothSet = null;

            if (toothParts != null)
            {
                foreach (var toothPart in toothParts)
                {
                    if (WatchDog != null && WatchDog.CancellationPending)
                        throw new UserBreakException();

                    string possiblyToothSetUniqueIdentifier =
                       toothPart.GetMeshData_String("ProstheticToothSetUniqueIdentifier");

                    if (string.IsNullOrEmpty(possiblyToothSetUniqueIdentifier))
                        break;

                    identifierOfToothSet = possiblyToothSetUniqueIdentifier;
                }
            }

            // A null identifier, or one the library does not know, leads to the fallback text
            // below.
            var tooth = ProstheticToothSet.GetToothSetByIdentifier(identifierOfToothSet, null);

            if (tooth == null)
            {
                // The display name is collected by the same stop-at-first-empty rule as the
                // identifier.
                string toothSetNameForDisplay = null;

                foreach (var toothPart in toothParts)
                {
                    if (WatchDog != null && WatchDog.CancellationPending)
                        throw new UserBreakException();

                    string possiblyToothSetNameForDisplay =
                       toothPart.GetMeshData_String("ProstheticToothSetNameForDisplay");

                    if (string.IsNullOrEmpty(possiblyToothSetNameForDisplay))
                        break;

                    toothSetNameForDisplay = possiblyToothSetNameForDisplay;
                }

                string librariesInfoInaccessible = ConfigBase.Translation["ProstheticReportingProcessor.LibraryInfoMissing"];

                // Supplier and series always show the translated library-missing text here. The
                // uid and name fall back to it only when no value was found.
                return SetText(typeOfSet,
                               identifierOfToothSet ?? librariesInfoInaccessible, librariesInfoInaccessible,
                               librariesInfoInaccessible, toothSetNameForDisplay ?? librariesInfoInaccessible);
            }

            return SetText(typeOfSet, tooth.UniqueIdentifier, tooth.Supplier, tooth.Series, tooth.Name);
        }

        public Image GenerateImageForToothSet(Scene tempScene, Vec3 axisUp, Vec3 axisRight, Vec3 viewDirection,
                                               List<ToothPart> toothParts)
        {
            // Returns null for a null scene or for no parts.
            if (tempScene != null && toothParts != null && toothParts.Count > 0)
            {
                var combinedBoundingBoxO_XY = GetCombinedBoundingBoxO_XY(axisRight, viewDirection, toothParts);

                // Each extent is twice the box's AxisLengths component along the right and view
                // axes.
                var lx = combinedBoundingBoxO_XY.AxisLengths.x * 2.0;
                var ly = combinedBoundingBoxO_XY.AxisLengths.y * 2.0;

                var tempVec = axisRight * lx;

                // Moves from the box centre back by half of each extent, giving the corner from
                // which displayRightDir and displayUpDir span the image. For example, AxisLengths
                // (3, 2) give lx 6 and ly 4, so the corner is centre − 3·right − 2·up, and the
                // rectangle is 6 by 4.
                Vec3 center = combinedBoundingBoxO_XY.Center - ((axisUp * ly + tempVec) * 0.5);

                int resolution = Config.ApplicationSettings.TotalProsthesisProstheticReportingHorizontalScreenshotResolution;

                var displayUpDir = axisUp * ly;
                var displayRightDir = axisRight * lx;

                return tempScene.DrawToImage(center, displayRightDir, displayUpDir, resolution, false, int.MaxValue, true);
            }

            return null;
        }

        #region ...  GenerateContentForSet... ...

        public Tuple GenerateContentForPosteriorSetLeft()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.PosteriorLeft, true);
        }

        public Tuple GenerateContentForPosteriorSetRight()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.PosteriorRight, true);
        }

        public Tuple GenerateContentForAnteriorSetUpper()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.AnteriorUpper, true);
        }

        public Tuple GenerateContentForAnteriorSetLower()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.AnteriorLower, true);
        }

        public Tuple GenerateContentForPosteriorSetLeftWithoutImages()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.PosteriorLeft, false);
        }

        public Tuple GenerateContentForPosteriorSetRightWithoutImages()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.PosteriorRight, false);
        }

        public Tuple GenerateContentForAnteriorSetUpperWithoutImages()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.AnteriorUpper, false);
        }

        public Tuple GenerateContentForAnteriorSetLowerWithoutImages()
        {
            return GenerateContentForSet(ProstheticReportingHelper.TypeOfSet.AnteriorLower, false);
        }

        /// <summary>
        /// A tooth with IsLeft, IsRight, IsUpper or IsLower equal to null counts as false. Molars
        /// and premolars select the posterior sets by side, and all other teeth select the anterior
        /// sets by jaw.
        /// </summary>
        public Func<Tuple>[] PrepareContentCalls(bool saveWithImages)
        {
            bool hasPosteriorSetLeft = false;
            bool hasPosteriorSetRight = false;
            bool hasAnteriorSetUpper = false;
            bool hasAnteriorSetLower = false;

            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (!hasPosteriorSetLeft &&
                    Tooth.IsMolarOrPremolar(tooth.ToothNumber) && (tooth.IsLeft == true))
                    hasPosteriorSetLeft = true;

                if (!hasPosteriorSetRight &&
                    Tooth.IsMolarOrPremolar(tooth.ToothNumber) && (tooth.IsRight == true))
                    hasPosteriorSetRight = true;

                if (!hasAnteriorSetUpper &&
                    !Tooth.IsMolarOrPremolar(tooth.ToothNumber) && (tooth.IsUpper == true))
                    hasAnteriorSetUpper = true;

                if (!hasAnteriorSetLower &&
                    !Tooth.IsMolarOrPremolar(tooth.ToothNumber) && (tooth.IsLower == true))
                    hasAnteriorSetLower = true;
            }

            // The array holds exactly one slot per set found. It is filled in the fixed order
            // PosteriorLeft, PosteriorRight, AnteriorUpper, AnteriorLower. For example, only right
            // posterior and upper anterior teeth give a length of 2, with PosteriorRight at index
            // 0 and AnteriorUpper at index 1.
            int count = (hasAnteriorSetLower ? 1 : 0) + (hasAnteriorSetUpper ? 1 : 0) +
                        (hasPosteriorSetRight ? 1 : 0) + (hasPosteriorSetLeft ? 1 : 0);

            int i = 0;
            var calls = new Func<Tuple>[count];

            if (saveWithImages)
            {
                if (hasPosteriorSetLeft)
                {
                    // Since i is still 0 here, setting it to 1 has the same effect as incrementing
                    // it.
                    calls[0] = GenerateContentForPosteriorSetLeft;
                    i = 1;
                }

                if (hasPosteriorSetRight)
                {
                    calls[i] = GenerateContentForPosteriorSetRight;
                    i++;
                }

                if (hasAnteriorSetUpper)
                {
                    calls[i] = GenerateContentForAnteriorSetUpper;
                    i++;
                }

                // No increment is needed, because AnteriorLower is always the last slot that can
                // be filled.
                if (hasAnteriorSetLower)
                    calls[i] = GenerateContentForAnteriorSetLower;
            }
            else
            {
                if (hasPosteriorSetLeft)
                {
                    calls[0] = GenerateContentForPosteriorSetLeftWithoutImages;
                    i = 1;
                }

                if (hasPosteriorSetRight)
                {
                    calls[i] = GenerateContentForPosteriorSetRightWithoutImages;
                    i++;
                }

                if (hasAnteriorSetUpper)
                {
                    calls[i] = GenerateContentForAnteriorSetUpperWithoutImages;
                    i++;
                }

                if (hasAnteriorSetLower)
                    calls[i] = GenerateContentForAnteriorSetLowerWithoutImages;
            }

            return calls;
        }

        #endregion  ...  GenerateContentForSet... ...

        /// <summary>
        /// The content is enumerated by the helper, so deferred content delegates run only when the
        /// helper enumerates it.
        /// </summary>
        public void CreateReport(Jaw jaw, IEnumerable<Tuple> content, bool saveWithImages)
        {
            ProstheticReportingHelper.CreateReport(jaw, content, saveWithImages);
        }

        #region IDisposable

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The finally block disposes the background scene even when the base dispose
                    // throws.
                    base.Dispose(true);
                }
                finally
                {
                    m_backgroundScene.Dispose();
                }
            }
            else
            {
                // The finalizer path only reaches the base, and m_backgroundScene is left alone.
                base.Dispose(false);
            }
        }

        #endregion IDisposable
    }
}
