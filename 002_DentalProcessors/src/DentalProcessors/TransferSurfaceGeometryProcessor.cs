/*
 * Selects a source jaw scan (one that has been through additional scan registration) and a target
 * jaw scan on the first applicable tooth's jaw, and wraps the base processor's prepare, undo and
 * finalize steps with texture bookkeeping. PrepareAction flags 2D-textured parts so their texture
 * coordinates and vertex colors are stored, snapshots their texture state into
 * m_scanTextureBackup, then calls the base class and prepares colors and textures for merging.
 * UndoAction restores those snapshots before the base undo runs. When the interactive
 * visualization setting is on, the target's mesh-modified handler and ProcessingPartUpdateEvent
 * are wired up, and mesh-modified events are raised on the viewer's UI thread. SwitchToTexture and
 * DisableTexture colour the source scan with a 1D discrete color texture and then remove it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class TransferSurfaceGeometryProcessor : IProcessor
    {
        /// <summary>
        /// Texture slot on the source scan shared by SwitchToTexture and DisableTexture, so the
        /// reset clears the same slot the colour texture was bound to.
        /// </summary>
        int textureID = 2;
        unsafe DentalBase.IMesh* progressMesh = null;
        ViewerObject visualizationObj = null;
        unsafe delegate void TransferSurfaceNativeCallback(DentalBase.IMesh* nativeProgress);

        TransferSurfaceNativeCallback progressCallback;

        // property SourceJawScan
        public WeakReferenceT<ToothPart> m_SourceJawScanRef;
        /// <summary>
        /// Once this reference exists, TargetJawScan returns its Target without searching again, so
        /// a collected or null target yields null.
        /// </summary>
        public WeakReferenceT<ToothPart> m_TargetJawScanRef;
        /// <summary>
        /// FinalizeAction treats any non-null value, true or false, as a reason to remove the
        /// source scan.
        /// </summary>
        public bool? AppliedExtraJawScanMeshPartsAtLeastOnce = null; // disable option to change SourceJawSan once set;

        // intended for use by registered observers only
        // who must take care of unregistering from the observer
        private event OnProcessingPartUpdateEvent ProcessingPartUpdateEvent;

        /// <summary>
        /// Also used as the BeginInvoke delegate that re-enters
        /// DoRaiseOnToothPartMeshModifiedEventInUIThread on the UI thread.
        /// </summary>
        private delegate void OnProcessingPartUpdateEvent(ToothPart part);


        /// <summary>
        /// Filled by InitializeScanTextureBackup during PrepareAction and read back by
        /// RestoreScanTextureBackup during UndoAction.
        /// </summary>
        private readonly List<TextureBackup> m_scanTextureBackup = new List<TextureBackup>();

        private partial class TextureBackup
        {
            /// <summary>
            /// A backup is kept only when TextureBackup.Create returns non-null, as
            /// InitializeScanTextureBackup checks.
            /// </summary>
            public ToothPart part;
            public bool hasTriangleTextureCoordinates;
            public bool hasVertexColors;
            public ITexture tex;
        }

        /// <summary>
        /// Input lookups are set to include parts held in this processor's own backup, and modified
        /// parts get no render copies during async work.
        /// </summary>
        public TransferSurfaceGeometryProcessor()
        {
            this.ControlTypeName = "DentalProcessorControls.TransferSurfaceGeometryProcessorControl";
            this.JawMovementAllowed = true;
            this.InteractivityRequired = true;
            this.AsyncSettings.RenderCopiesForModifiedParts = false;
            _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = true;
        }

        /// <summary>
        /// Both branches run LocalDispose first, and the finally block makes base.Dispose run even
        /// if LocalDispose throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    LocalDispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    LocalDispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        public ToothPart SourceJawScan
        {
            get
            {
                // Once cached, the weak reference is used as is, and no new search is made even if
                // its target has been collected.
                if (m_SourceJawScanRef != null)
                {
                    return m_SourceJawScanRef.Target;
                }

                if (ApplicableTeeth.Count <= 0)
                {
                    return null;
                }

                var jaw = ApplicableTeeth[0].Jaw;

                ToothPartTypeCollection inputParts = GetInputParts();
                List<ToothPart> parts = jaw.AllPartsOfType(inputParts);
                if (parts != null)
                {
                    foreach (ToothPart part in parts)
                    {
                        // The first input part used at least once by
                        // AdditionalScanRegistrationProcessor wins; with parts A (count 0) and B
                        // (count 1), B is returned and cached.
                        if (part.GetProcessorsUsedCount(typeof(AdditionalScanRegistrationProcessor))  > 0)
                        {
                            m_SourceJawScanRef = new WeakReferenceT<ToothPart>(part);
                            return part;
                        }
                    }
                }

                return null;
            }
            set
            {
                // The reference is replaced only when the value differs; assigning null stores a
                // reference to null, after which the getter returns null without searching.
                if (m_SourceJawScanRef == null || !object.ReferenceEquals(m_SourceJawScanRef.Target, value))
                {
                    m_SourceJawScanRef = new WeakReferenceT<ToothPart>(value);
                }
            }
        }


        public ToothPart TargetJawScan
        {
            get
            {
                if (m_TargetJawScanRef != null)
                {
                    return m_TargetJawScanRef.Target;
                }

                if (ApplicableTeeth.Count <= 0)
                {
                    return null;
                }

                var jaw = ApplicableTeeth[0].Jaw;

                ToothPartTypeCollection modifiedParts = GetModifiedParts();

                // Picks the first JawScan-type part on the first applicable tooth's jaw and caches
                // it weakly.
                List<ToothPart> parts = jaw.AllPartsOfType(modifiedParts);
                if (parts != null && parts.Count > 0)
                {
                    m_TargetJawScanRef = new WeakReferenceT<ToothPart>(parts[0]);
                    return parts[0];
                }

                return null;
            }
            set
            {
                if (m_TargetJawScanRef == null || !object.ReferenceEquals(m_TargetJawScanRef.Target, value))
                {
                    // The handler is detached from the old target only under the same setting that
                    // PrepareAction uses to attach it, so the two stay paired.
                    var previousTarget = m_TargetJawScanRef?.Target;
                    if (previousTarget != null && Config.ApplicationSettings.TransferSurfaceProcessorInteractiveButDangerousVisualizationWhileCalculating)
                    {
                        previousTarget.OnToothPartMeshModified -= this.part_MeshModified;
                    }
                    m_TargetJawScanRef = new WeakReferenceT<ToothPart>(value);
                }
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.JawScanAll);
        }

        public static ToothPartTypeCollection GetModifiedPartsStatic()
        {
            return new ToothPartTypeCollection(ToothPartType.JawScan);
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return GetModifiedPartsStatic();
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // no JawWhole! this should be created after transfer surface
            return new ToothPartTypeCollection(ToothPartType.JawScanAll);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base result is returned only when a source is usable; otherwise an empty list
            // marks the processor as not applicable.
            List<Tooth> res = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (res.Count > 0)
            {
                var jaw = res[0].Jaw;

                ToothPartTypeCollection inputParts = GetInputParts();
                List<ToothPart> parts = jaw.AllPartsOfType(inputParts);
                // With no input parts on the jaw, the teeth still count in the wizard if a source
                // was set earlier and both source and target parts are present and not disposed.
                if (parts == null || parts.Count == 0)
                {
                    // no nessesary to find input parts at creation of process
                    if ((this.CalculateApplicableTeethForWizard == true) && (m_SourceJawScanRef != null))
                    {
                        // but in case mesh already exist
                        ToothPart sourceJawScan = SourceJawScan;
                        ToothPart targetJawScan = TargetJawScan;
                        if (sourceJawScan != null && !sourceJawScan.IsDisposedViewerObject &&
                            targetJawScan != null && !targetJawScan.IsDisposedViewerObject)
                        {
                            return res;
                        }
                    }
                }

                if (parts != null && parts.Count > 0)
                {
                    foreach (var part in parts)
                    {
                        if (part.GetProcessorsUsedCount(typeof(AdditionalScanRegistrationProcessor)) > 0)
                        {
                            // external scan registration can only work when an additional scan exists
                            return res;
                        }
                    }
                }
            }

            // Also reached when the base result is empty, or when no input part has been through
            // additional scan registration.
            return new List<Tooth>();
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        /// <summary>
        /// Order: detach the visualization handler, restore texture snapshots, then run the base
        /// undo.
        /// </summary>
        public override void UndoAction()
        {
            if (Config.ApplicationSettings.TransferSurfaceProcessorInteractiveButDangerousVisualizationWhileCalculating)
            {
                if (this.TargetJawScan != null)
                {
                    this.TargetJawScan.OnToothPartMeshModified -= this.part_MeshModified;
                }
            }

            RestoreScanTextureBackup();

            base.UndoAction();
        }

        public override void PrepareAction()
        {
            // Both run before base.PrepareAction and PrepareColorsAndTexturesForMerging, so the
            // flags and snapshots describe the parts before merge preparation touches colors or
            // textures.
            ActivateTextureCoordBackupOnPartsWithTexture();
            InitializeScanTextureBackup();

            base.PrepareAction();

            PrepareColorsAndTexturesForMerging();

            if (Config.ApplicationSettings.TransferSurfaceProcessorInteractiveButDangerousVisualizationWhileCalculating)
            {
                this.TargetJawScan.OnToothPartMeshModified += this.part_MeshModified;
                // Removing before adding keeps a single UpdateVisualization subscription when
                // PrepareAction runs more than once.
                this.ProcessingPartUpdateEvent -= new OnProcessingPartUpdateEvent(UpdateVisualization);
                this.ProcessingPartUpdateEvent += new OnProcessingPartUpdateEvent(UpdateVisualization);
            }
        }

        public override void FinalizeAction()
        {
            // some cleanups
            if (this.SourceJawScan != null && AppliedExtraJawScanMeshPartsAtLeastOnce != null)
            {
                // deactivate visibility here
                if (this.SourceJawScan != null)
                {
                    this.SourceJawScan.IsAddedToViewer = false;
                    this.SourceJawScan.RemovePart();
                }
            }

            base.FinalizeAction();
        }

        /// <summary>
        /// Returns the texture slot on success, or -1 when there is no source scan.
        /// </summary>
        public int SwitchToTexture(Color[] colors)
        {
            if (this.SourceJawScan == null)
            {
                return -1;
            }

            // generate texture
            ITexture t = ITexture.CreateDiscreteColorTexture1D(this.GetScene(), true, colors);

            this.SourceJawScan.SetTexture(textureID, true, t);

            this.SourceJawScan.SetTextureMaterialMode(textureID, TextureMaterialMode.Diffuse);

            this.SourceJawScan.SetMaterialOverrideForTextures(textureID, false);

            this.SourceJawScan.FreeformingAllowed = true;
            // Freeforming is allowed and uses the scan's current render material, so colouring
            // does not switch materials.
            this.SourceJawScan.RenderMaterial_FreeformingAllowed = this.SourceJawScan.RenderMaterial;

            this.MarkNone();

            return textureID;
        }

        /// <summary>
        /// Undoes SwitchToTexture: clears the slot, disables freeforming and restores the freeform
        /// material from the color configuration.
        /// </summary>
        public void DisableTexture()
        {
            if (this.SourceJawScan != null)
            {
                this.SourceJawScan.ResetTextureState(textureID);
                this.SourceJawScan.FreeformingAllowed = false;
                this.SourceJawScan.RenderMaterial_FreeformingAllowed = Config.ColorParams.GetFreeformRenderMaterial(this.SourceJawScan.PartType);
            }
        }

        /// <summary>
        /// The argument is ignored; the event is always raised for the current TargetJawScan.
        /// </summary>
        private void UpdateVisualization(ToothPart updatedPart)
        {
            DoRaiseOnToothPartMeshModifiedEventInUIThread(this.TargetJawScan);
        }

        private static void DoRaiseOnToothPartMeshModifiedEventInUIThread(ToothPart part)
        {
            if (part != null)
            {
                // Off the UI thread, the method queues itself with BeginInvoke and returns without
                // waiting; on the UI thread it raises the event directly.
                if (part.Viewer.InvokeRequired)
                {
                    part.Viewer.BeginInvoke(new OnProcessingPartUpdateEvent(DoRaiseOnToothPartMeshModifiedEventInUIThread), new object[] { part });
                }
                else
                {
                    part.RaiseOnToothPartMeshModified(new OnToothPartChangedEventArgs());
                }
            }
        }

        /// <summary>
        /// Ensure that copies of the texture coordinates and vertex colors are created for all parts
        /// that might have been changed by this processor or its backup processors.
        /// Other texture data and texture materials are ignored, because the transfer geometry algorithm
        /// does not change them.
        /// </summary>
        /// <remarks>
        /// We only backup the texture coordinates and not the textures, because the backup retains
        /// references to all used textures. This would prevent the garbage collector of freeing the textures
        /// under some circumstances.
        /// </remarks>
        private void ActivateTextureCoordBackupOnPartsWithTexture()
        {

            foreach (ToothPart part in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
            {
                ITexture texture = part.GetTexture(0);
                // Only parts whose texture in slot 0 is two-dimensional are flagged; the |= keeps
                // any flags already requested.
                if (texture != null && texture.Dimension == 2)
                {
                    part.Backup_AdditionalVertexDataFlagsToStore |= AdditionalVertexDataFlags.TriangleTextureCoordinates | AdditionalVertexDataFlags.VertexColors;
                }
            }
        }

        /// <summary>
        /// Backup texture data of all parts that might be modified by this processor,
        /// so that the texture can be restored when undoing the process.
        /// </summary>
        private void InitializeScanTextureBackup()
        {
            // Clearing first stops backups from an earlier PrepareAction call from piling up or
            // being restored twice.
            m_scanTextureBackup.Clear();
            foreach (ToothPart part in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
            {
                TextureBackup backup = TextureBackup.Create(part);
                if (backup != null)
                {
                    m_scanTextureBackup.Add(backup);
                }
            }
        }

        /// <summary>
        /// Restore texture data of all parts that might be modified by this processor.
        /// </summary>
        private void RestoreScanTextureBackup()
        {
            // Restores in the order the backups were taken. The list is refilled on each
            // PrepareAction call.
            foreach (TextureBackup backup in m_scanTextureBackup)
            {
                backup.Restore();
            }
        }
    }
}
