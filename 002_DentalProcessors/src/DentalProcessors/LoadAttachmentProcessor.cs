/*
 * Loads attachment meshes from library files and keeps their placement and axes consistent while
 * the processor runs. LoadAttachmentMeshFromFile is the entry point for library files: certificate
 * files go through the static certDel lookup, and other files must pass a licence check before
 * they are returned. Certificate files and the other confidential extensions must also carry an
 * activation flag. PrepareAction reapplies each attachment's stored load-time matrix before work
 * starts, and FinalizeAction restores its axes from metadata afterwards. GetInsertionAxis picks
 * one direction per jaw. Several helpers read and write per-mesh metadata keys such as the bolt
 * flag, the loading processor and the scaling permission.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using System.IO;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

public partial class LoadAttachmentProcessor : IProcessor
{
	/// <summary>
	/// Gets or sets a value indicating whether selected jaw is lower or upper
	/// </summary>
	public bool? SelectedJawIsLower = null;

	/// <summary>
	/// GetInsertionAxis sets this to true when it takes the axis from an implant or telescope
	/// tooth. Within this class only the constructor sets it back to false.
	/// </summary>
	public bool AxisIsFromTelescope = false;

	/// <summary>
	/// UndoRedoControlInfo for upperJaw
	/// </summary>
	public UndoRedoControlInformation m_UndoRedoControlInformationUpperJaw = null;

	/// <summary>
	/// UndoRedoControlInfo for lowerJaw
	/// </summary>
	public UndoRedoControlInformation m_UndoRedoControlInformationLowerJaw = null;

	/// <summary>
	/// The attachment is connected to the teeth via source part and target part.
	/// The Source part is connected directly to the attachment (the crown).
	/// The target part is the real tooth and its position (root) matters.
	/// </summary>
	public ToothPart SourcePart = null;

	/// <summary>
	/// Static, so one delegate serves every instance. LoadAttachmentMeshFromFile throws
	/// InvalidOperationException for certificate files while it is null.
	/// </summary>
	[NonSerialized]
	public static FindUnlockCertificateFileNameDelegate? certDel;

	/// <summary>
	/// Initializes a new instance of the <see cref="LoadAttachmentProcessor"/> class.
	/// </summary>
	public LoadAttachmentProcessor()
	{
		// The ok flag is set only after every assignment succeeds, so the finally block disposes
		// the base part only when construction threw.
		var ok = false;
		try
		{
			this.ControlTypeName = "DentalProcessorControls.LoadAttachmentProcessorControl";
			this.MultithreadAction = true;
			SourcePart = null;
			m_DongleModuleID = 0;
			this.AxisIsFromTelescope = false;

			// Each jaw gets its own undo/redo information, created here so neither is null after
			// construction.
			m_UndoRedoControlInformationLowerJaw = new UndoRedoControlInformation();
			m_UndoRedoControlInformationUpperJaw = new UndoRedoControlInformation();

			ok = true;
		}
		finally
		{
			if (!ok)
				base.Dispose(true);
		}
	}

	/// <summary>
	/// Gets reconstruction that cannot be used
	/// </summary>
	/// <returns>Reconstruction Type Collection that cannot be used</returns>
	public override ReconstructionTypeCollection GetForbiddenReconstructionType()
	{
		// When the setting is on, returning All forbids every reconstruction type; otherwise null
		// places no restriction.
		if (Config.ApplicationSettings.AttachmentProcessorForbidden)
		{
			return ReconstructionTypeCollection.All;
		}
		else
			return null;
	}

	/// <summary>
	/// returns which tooth parts are modified by this processor type
	/// </summary>
	/// <returns>the tooth parts that are modified by this processor type</returns>
	public override ToothPartTypeCollection GetModifiedParts()
	{
		return new(ToothPartType.Attachment);
	}

	/// <summary>
	/// returns which tooth parts are a necessary input for the processor
	/// </summary>
	/// <returns>the tooth parts that are a necessary input for the processor</returns>
	public override ToothPartTypeCollection GetInputParts()
	{
		// The two part types are OR-combined into a single collection, and both count as input.
		return new(ToothPartType.Gingiva | ToothPartType.ImplantBasis);
	}

	/// <summary>
	/// Gets reconstruction that is required
	/// </summary>
	/// <returns> Reconstruction Type Collection that is required</returns>
	public override ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		return new ReconstructionTypeCollection(ReconstructionType.Primary | ReconstructionType.Implantat);
	}

	public override ConstructionParamCollection GetModifiedConstructionParameters()
	{
		return new ConstructionParamCollection(ConstructionParam.Attachment);
	}

	private void DisposeManagedResources()
	{
		this.ReleaseNativeResources();
	}

	/// <summary>
	/// Priority order: a valid existing attachment axis on an applicable tooth (unless
	/// ignoreExistingAxes), then an implant or telescope axis anywhere on the jaw, then the
	/// normalized sum of the input parts' occlusal axes. Returns Vec3.NaN when the chosen jaw has
	/// no applicable teeth.
	/// </summary>
	public Vec3 GetInsertionAxis(bool ignoreExistingAxes, bool trueIsLowerElseFalse)
	{
		List<Tooth>  applicableTeeth;
		Tooth first;

		if (trueIsLowerElseFalse)
		{
			applicableTeeth = this.ApplicableTeethLower;
		}
		else
		{
			applicableTeeth = this.ApplicableTeethUpper;
		}

		if (applicableTeeth != null && applicableTeeth.Count != 0)
		{
			first = applicableTeeth[0];

			if (!ignoreExistingAxes)
			{
				// Returns the first attachment whose occlusal axis is finite and nonzero, so list
				// order decides between attachments with different axes.
				foreach (Tooth tooth in applicableTeeth)
				{
					if (tooth[ToothPartType.Attachment] != null)
					{
						if (!tooth[ToothPartType.Attachment].AxisOcclusal.isNaN_Or_Infinity
							&& !tooth[ToothPartType.Attachment].AxisOcclusal.isZeroVector)
						{
							return tooth[ToothPartType.Attachment].AxisOcclusal;
						}
					}
				}
			}

			// This loop walks every tooth of the first tooth's jaw, not just the applicable ones,
			// so an implant on a tooth outside the selection can still set the axis.
			foreach (Tooth tooth in applicableTeeth[0].Jaw.Teeth)
			{
				// teeth that are known to belong to the other jaw are skipped
				if (first.IsLower.HasValue && tooth.IsLower.HasValue && first.IsLower != tooth.IsLower)
					continue;

				if (tooth[ToothPartType.Implant] is not null)
				{
					var axis = tooth[ToothPartType.Implant].AxisOcclusal;
					// An implant whose own axis is NaN or infinite falls back to the tooth's
					// telescope axis. If that is invalid too, the loop moves on to the next tooth.
					if (axis.isNaN_Or_Infinity)
						axis = tooth.AxisTelescope;

					if (!axis.isNaN_Or_Infinity)
					{
						AxisIsFromTelescope = true;

						return axis;
					}
				}
				else if (tooth.ReconstructionType == ReconstructionType.PrimaryTelescope)
				{
					if (!tooth.AxisTelescope.isNaN_Or_Infinity && !tooth.AxisTelescope.isZeroVector)
					{
						AxisIsFromTelescope = true;

						return tooth.AxisTelescope;
					}
				}
			}

			// Fallback: for example, occlusal axes (0,0,1) and (0,1,1) sum to (0,1,2), which
			// normalizes to about (0,0.447,0.894).
			var v = new Vec3(0, 0, 0);
			foreach (Tooth tooth in applicableTeeth)
			{
				v += GetPartForInput(tooth).AxisOcclusal;
			}

			return v.GetNormalized();
		}
		else
			return Vec3.NaN;
	}

	public List<Tooth> ApplicableTeethOfJaw(bool trueForLowerJawElseUpperJaw)
	{
		if (trueForLowerJawElseUpperJaw)
		{
			return this.ApplicableTeethLower;
		}
		else
		{
			return this.ApplicableTeethUpper;
		}
	}

	/// <summary>
	/// If the attachment was moved by the scene - mesh-global, jaw-global or tooth-global - this function will force a correct reload of the matrix
	/// </summary>
	/// <param name="attachment">the attachment whose matrix is reloaded</param>
	/// <returns>true if a stored load-time matrix was applied</returns>
	public static bool ReloadAttachmentMatrix(ToothPart attachment)
	{
		// A null attachment returns false without touching anything.
		if (attachment == null)
			return false;

		// The jaw matrix is applied first, and the stored load-time matrix is then applied
		// relative to that result, so the order of these two steps matters.
		attachment.ApplyTransformationToMeshUsingJawMatrix();

		{
			var matCached = attachment.GetMeshData_Matrix4("AttachmentMatrixOnLoad");

			// A missing, all-zero, NaN or infinite stored matrix is skipped, and the method
			// returns false.
			if (matCached.HasValue && !matCached.Value.isZero && !matCached.Value.isNaN_Or_Infinity)
			{
				attachment.ApplyTransformationToMeshRelative(matCached.Value);
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Method called once at the beginning of the work; reloads the load-time matrices of all attachments.
	/// 
	/// born from the desire to "prepare" attachments for neighboring constraint checks...
	/// </summary>
	public override void PrepareAction()
	{
		LogPrepareActionCall();

		// Reading element 0 throws when ApplicableTeeth is empty, so PrepareAction requires at
		// least one applicable tooth.
		_ = this.ApplicableTeeth[0];
		foreach (var tooth in this.ApplicableTeeth)
		{
			var attachment = tooth[ToothPartType.Attachment];
			if (attachment != null)
			{
				LoadAttachmentProcessor.ReloadAttachmentMatrix(attachment);
			}
		}
	}

	/// <summary>
	/// Method called once at the end of the work making sure that various parameter like axis directions and so on will be fully correct
	/// </summary>
	public override void FinalizeAction()
	{
		foreach (var tooth in this.ApplicableTeeth)
		{
			var attachment = tooth[ToothPartType.Attachment];
			if (attachment != null)
			{
				// Axes are restored after the jaw-matrix step, so whatever that step does, the
				// stored load-time directions are the final values.
				attachment.ApplyTransformationToMeshUsingJawMatrix();

				AttachmentReinitAxesFromAttachmentMetaData(attachment);

				// Clears the MergePartsProcessor entry from the attachment's record of processors
				// used.
				attachment.ClearProcessorsUsed(typeof(MergePartsProcessor));
			}
		}
	}

	/// <summary>
	/// Load an attachment from the library into our memory
	/// </summary>
	/// <param name="tpt">what kind of a tooth part to load as/from</param>
	/// <param name="scene">scene to add the new tooth part to</param>
	/// <param name="fileName">file name to load mesh from</param>
	/// <param name="doAttachmentInitCurrentLoadedLibraryAttachmentMetaData">should we try to lookup the corresponding MetaData when finished loading</param>
	/// <param name="processorThatLoadedAttachment">the processor recorded as the one that loaded the attachment</param>
	/// <returns>the newly loaded tooth part</returns>
	public static ToothPart LoadAttachmentMeshFromFile(ToothPartType tpt, Scene scene, string fileName, bool doAttachmentInitCurrentLoadedLibraryAttachmentMetaData, IProcessor? processorThatLoadedAttachment)
	{
		try
		{
			if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
			{
				// The extension is lower-cased, so ".DRMSDFA" and ".drmsdfa" are treated the same.
				var ext = Path.GetExtension(fileName).ToLowerInvariant();

				var isCert = ext.EndsWith(".drmsdfa");
				string certFileName = null;
				ToothPart tp = null;

				if (isCert)
				{
					if (certDel == null)
					{
						throw new InvalidOperationException("certDel==null");
					}

					// A blank result means no certificate was found. The exception thrown below is
					// turned into AttachmentLibraryLockedException by the second catch block.
					certFileName = certDel(null, fileName);
					if (string.IsNullOrWhiteSpace(certFileName))
					{
						// logging and the user message are done in the delegate implementation
						throw new MeshFileIOInvalidEncryptionExceptionDotNet();
					}

					// Certificate files are loaded into an empty part through
					// LoadMeshFromFileWithCert, while other files are loaded through the
					// constructor that takes a file name.
					tp = new ToothPart(tpt, scene);
					var ret = tp.LoadMeshFromFileWithCert(fileName, false, false, MeshFileFormat.Unknown, certFileName);
					// A locked file is reported as a library lock. Any other non-OK result, or an
					// empty mesh, becomes a plain exception that the last catch block logs and
					// rethrows.
					if (ret == RetVal.FILEIO_FILELOCKED)
					{
						// Every failure path disposes the new part before throwing, so the caller
						// never receives a partly loaded part.
						tp.Dispose();
						throw new AttachmentLibraryLockedException(fileName);
					}
					if (ret != RetVal.OK || tp.TriangleCount == 0)
					{
						tp.Dispose();
						throw new Exception("ErrorLoadingFile");
					}
				}
				else
				{
					tp = new ToothPart(tpt, scene, fileName);
					if (tp.IsMeshForbiddenToBeUsedForLibraryPurposesBecauseOfLicenseIssues)
					{
						tp.Dispose();
						throw new AttachmentLibraryLockedException(fileName, "MeshLicenseIssues");
					}
				}

				// This check covers non-certificate files; certificate files were already checked
				// for zero triangles above.
				if (tp.TriangleCount == 0)
				{
					tp.Dispose();
					throw new Exception("EmptyAttachmentMesh");
				}

				// Certificate files and the ".csdfa" and ".lcsdfa" extensions are accepted only
				// when the stored activation flag equals 0x81 exactly; a missing value fails as
				// well.
				if (isCert || ext.EndsWith(".csdfa") || ext.EndsWith(".lcsdfa"))
				{
					if (tp.GetMeshData_Int("IsConfidentialActivatedFlags") != 0x81)
					{
						tp.Dispose();
						throw new AttachmentLibraryLockedException(fileName);
					}
				}

				tp.HashFromFileOnLoad_StoreNow(fileName);   // really here, e.g. before the AttachmentInitCurrentLoadedLibraryAttachmentMetaData() because the metadata will store it

				tp.FileName = fileName;

				// Metadata is initialized only after the hash and FileName are set, so the
				// metadata service can read both.
				if (doAttachmentInitCurrentLoadedLibraryAttachmentMetaData)
				{
					AttachmentInitCurrentLoadedLibraryAttachmentMetaData(tp, processorThatLoadedAttachment);
				}

				DentalConfig.ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileSuccess(FileName=\"" + fileName + "\", PartType=" + tpt.ToString() + ", Processor=" + processorThatLoadedAttachment + ")");

				return tp;
			}

			// A blank name or a missing file is thrown inside the try block, so the generic catch
			// block logs it like any other failure.
			throw new FileNotFoundException(fileName);
		}
		catch (AttachmentLibraryLockedException ehlib)
		{
			// Lock failures are logged with their own event name and rethrown unchanged. An
			// exception thrown from a catch block is not caught by the sibling catch blocks.
			DentalConfig.ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedBecauseLocked(FileName=\"" + fileName + "\", Exception=" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ehlib) + ")");

			throw;
		}
		catch (MeshFileIOInvalidEncryptionExceptionDotNet ehe)
		{
			DentalConfig.ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedBecauseLocked(FileName=\"" + fileName + "\", Exception=" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ehe) + ")");

			// Wraps the encryption failure so callers handle a single locked-library exception
			// type, with the original kept as the inner exception.
			throw new AttachmentLibraryLockedException(fileName, ehe);
		}
		catch (Exception eh)
		{
			DentalConfig.ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedWithException(FileName=\"" + fileName + "\", Exception=" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(eh) + ")");

			throw;
		}
	}

	/// <summary>
	/// Prepares the triangulation of an attachment mesh, using the attachment matrix if one is given.
	/// </summary>
	/// <param name="pMesh">The attachment mesh to prepare.</param>
	/// <param name="pAttachmentMatrixIfAvailable">The attachment matrix or null.</param>
	/// <returns>the result of the preparation</returns>
	public unsafe static RetVal PreparareAttachmentTriangulation(IMesh* pMesh, NativeMatrix4* pAttachmentMatrixIfAvailable)
	{
		// Delegates to the overload that takes an extra flag, with that flag fixed to false.
		return PreparareAttachmentTriangulation(pMesh, pAttachmentMatrixIfAvailable, false);
	}

	/// <summary>
	/// Same delegation for a ViewerObject, again with the extra flag set to false.
	/// </summary>
	public static RetVal PreparareAttachmentTriangulation(ViewerObject attachment)
	{
		return PreparareAttachmentTriangulation(attachment, false);
	}

	/// <summary>
	/// Delegates with the extra flag, placed before the watchdog argument, fixed to false.
	/// </summary>
	public static unsafe RetVal RemoveIntersectionsForImplant(Tooth toothWithImplant, IMesh* pAttachmentMesh, bool isBoltType, Vec3 attachmentAxis, bool screwChannelTopOnly, AsyncOperationWatchDog wd, Cache? cacheOrNull)
	{
		return RemoveIntersectionsForImplant(toothWithImplant, pAttachmentMesh, isBoltType, attachmentAxis, screwChannelTopOnly, false, wd, cacheOrNull);
	}

	/// <summary>
	/// Delegates with the trailing flag fixed to false.
	/// </summary>
	public static RetVal MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion(List<Tooth> teethToCheck, ToothPart attachment, ToothPart partToMergeTo, bool isBoltType, double gingivaDistance, AsyncOperationWatchDog wd, Cache? cacheOrNull)
	{
		return MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion(teethToCheck, attachment, partToMergeTo, isBoltType, gingivaDistance, wd, cacheOrNull, false);
	}

	public static bool IsAttachmentBoltType(ToothPart attachment)
	{
		if (attachment is null)
			return false;

		// A missing bolt flag counts as 0, so attachments without the key are not bolts.
		return (attachment.GetMeshData_Int("IsAttachmentBoltType") ?? 0) != 0 ? true : false;
	}

	public static void SetAttachmentBoltType(ToothPart attachment, bool onOff)
	{
		if (attachment is not null)
		{
			// Turning the flag off only resets the colour by type. Turning it on also paints the
			// part red and copies the render material into the freeforming material.
			attachment.SetMeshData_Int("IsAttachmentBoltType", onOff ? 1 : 0);

			attachment.SetColorAndOpacityByType();

			if (onOff)
			{
				attachment.SetColorDiffuseAndSpecular(System.Drawing.Color.Red);
				var rm = attachment.RenderMaterial;
				attachment.RenderMaterial_FreeformingAllowed = rm;
			}
		}
	}

	public void AttachmentInitCurrentLoadedLibraryAttachmentMetaData(ToothPart att)
	{
		// Records this instance as the loading processor.
		AttachmentInitCurrentLoadedLibraryAttachmentMetaData(att, this);
	}

	/// <summary>
	/// Initializes the metadata of a freshly loaded library attachment through the attachment metadata service, if one is registered.
	/// </summary>
	/// <param name="att">attachment to load options from</param>
	/// <param name="processorThatLoadedAttachment">the processor that loaded the attachment</param>
	public static void AttachmentInitCurrentLoadedLibraryAttachmentMetaData(ToothPart att, IProcessor processorThatLoadedAttachment)
	{
		// The service is looked up on every call, and when none is registered the call does
		// nothing.
		var md = DentalConfig.Ioc.DependencyLocator.GetDependency<Models.Interface.Services.IAttachmentMetaDataService>();
		md?.AttachmentInitCurrentLoadedLibraryAttachmentMetaData(att, (Models.Interface.IIProcessor)processorThatLoadedAttachment);
	}

	/// <summary>
	/// Restores the occlusal and mesial axes of an attachment from the directions stored in its metadata when it was loaded.
	/// </summary>
	/// <param name="att">The attachment.</param>
	public static void AttachmentReinitAxesFromAttachmentMetaData(ToothPart att)
	{
		if (att != null)
		{
			// A missing entry becomes the zero vector, which the validity check rejects whether
			// normalizing it gives zero or NaN.
			var storedAxisZ = att.GetMeshData_Direction("AttachmentAxisZOnLoad", true) ?? Vec3.Zero;
			var axisOcclusal = storedAxisZ.GetNormalized();

			if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector)
				att.AxisOcclusal = axisOcclusal;

			// The stored mesial direction is applied only when the attachment's current mesial
			// axis is already finite and nonzero.
			if (!att.AxisMesial.isNaN_Or_Infinity && !att.AxisMesial.isZeroVector)
			{
				var storedAxisX = att.GetMeshData_Direction("AttachmentAxisXOnLoad", true) ?? Vec3.Zero;
				var axisMesial = storedAxisX.GetNormalized();

				if (!axisMesial.isNaN_Or_Infinity && !axisMesial.isZeroVector)
					att.AxisMesial = axisMesial;
			}
		}
	}

	/// <summary>
	/// Stores the information about merged attachments into the metadata of the target mesh.
	/// </summary>
	/// <param name="pTargetMesh">mesh that receives the information</param>
	/// <param name="pMeshThatMightAlreadyContainMergedAttachments">mesh whose merged attachment information is taken over</param>
	/// <param name="includeNonMergedInformation">whether non-merged information is included</param>
	/// <param name="includeNonMergedInformationWasSubtract">whether the non-merged information was a subtraction</param>
	/// <returns>the result of the native operation</returns>
	public unsafe static RetVal StoreMergedAttachmentInformationIntoMetaData(ToothPart pTargetMesh, ToothPart pMeshThatMightAlreadyContainMergedAttachments, bool includeNonMergedInformation, bool includeNonMergedInformationWasSubtract)
	{
		// Both parts' native meshes are passed to the native call, and its integer result is cast
		// to RetVal.
		var pOther = pMeshThatMightAlreadyContainMergedAttachments.GetMesh();

		return (RetVal)NativeAttachmentMethods.StoreMergedAttachmentInformation(pTargetMesh.GetMesh(), pOther, includeNonMergedInformation, includeNonMergedInformationWasSubtract);
	}

	public unsafe static int RemoveMergedAttachmentInformationFromMetaDataThatAreTooFarAway(ToothPart pTargetMesh)
	{
		// Returns the native call's integer result unchanged.
		return NativeAttachmentMethods.RemoveMergedAttachmentInformationTooFarAway(pTargetMesh.GetMesh());
	}

	/// <summary>
	/// Checks if the attachment was loaded by this processor type.
	/// </summary>
	/// <param name="att">ToothPart of the attachment</param>
	/// <returns>bool that indicates if the attachment was loaded by this processor type</returns>
	public bool? WasThisAttachmentLoadedByThisProcessorType(ToothPart att)
	{
		return WasThisAttachmentLoadedByThisProcessorType(att, this);
	}

	/// <summary>
	/// Returns null when there is no part or no stored loader name. "None" matches only a null
	/// processor. Otherwise the processor's full type name must equal the stored string, and a null
	/// processor then yields false.
	/// </summary>
	public static bool? WasThisAttachmentLoadedByThisProcessorType(ToothPart att, IProcessor processor)
	{
		if (att is null)
			return null;

		var s = att.GetMeshData_String("AttachmentLoadedByProcessor");
		if (string.IsNullOrEmpty(s))
			return null;

		if (s == "None")
			return processor is null;

		return processor?.GetType().ToString() == s;
	}

	public static int GetAllowUserScaleFromMetaData(ToothPart tp)
	{
		if (tp is null)
			return 0;

		// A stored value always wins. Without one, a part whose FileName is neither empty nor
		// "uninitialized_string" gets the application default, and all others get 2.
		return tp.GetMeshData_Int("AttachmentAllowScaling") ?? (!string.IsNullOrEmpty(tp.FileName) && tp.FileName != "uninitialized_string" ? Config.ApplicationSettings.AttachmentLibraryAllowScalingDefault : 2 /* not for unloaded attachments */);
	}

	protected override void Dispose(bool disposing)
	{
		// Both branches release native resources, since DisposeManagedResources calls
		// ReleaseNativeResources. The finally blocks make sure base.Dispose runs even if that
		// release throws.
		if (disposing)
		{
			try
			{
				this.DisposeManagedResources();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				this.ReleaseNativeResources();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}

	/// <summary>
	/// Holds intermediate meshes per tooth part, separately for union (attachment) and difference (bolt) processing.
	/// </summary>
	public partial class Cache : IDisposable
	{
		/// <summary>
		/// Each intermediate mesh is kept in two dictionaries keyed by tooth part: the union set
		/// for attachments and the difference set for bolts.
		/// </summary>
		internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache_union;
		internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus_union;
		internal readonly Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh_union;
		internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache_difference;
		internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus_difference;
		internal readonly Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh_difference;
		/// <summary>
		/// A native mesh pointer that starts as null.
		/// </summary>
		internal unsafe DentalBase.IMesh* biteSplintBottomCutOut;

		/// <summary>
		/// Initializes a new instance of the <see cref="Cache"/> class.
		/// </summary>
		public unsafe Cache()
		{
			this.specialMinThicknessMarkerCache_union = new();
			this.specialMinThicknessTubus_union = new();
			this.adaptToGingivaMesh_union = new();
			this.specialMinThicknessMarkerCache_difference = new();
			this.specialMinThicknessTubus_difference = new();
			this.adaptToGingivaMesh_difference = new();
			this.biteSplintBottomCutOut = null;
		}

		internal Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache(bool isBolt)
		{
			// Bolts use the difference dictionary and all other attachments use the union
			// dictionary; the two accessors below follow the same rule.
			return isBolt ? this.specialMinThicknessMarkerCache_difference : this.specialMinThicknessMarkerCache_union;
		}

		internal Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus(bool isBolt)
		{
			return isBolt ? this.specialMinThicknessTubus_difference : this.specialMinThicknessTubus_union;
		}

		internal Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh(bool isBolt)
		{
			return isBolt ? this.adaptToGingivaMesh_difference : this.adaptToGingivaMesh_union;
		}

		/// <summary>
		/// Does garbage and memory management.
		/// </summary>
		/// <param name="disposing">whether called from Dispose (true) or from finalization (false); both release the same resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			this.ReleaseNativeResources();
		}

		/// <summary>
		/// Releases memory of this instance.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// Suppressing finalization after an explicit Dispose prevents a second release of the
			// native resources. KeepAlive keeps the instance reachable until the release has
			// finished.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
