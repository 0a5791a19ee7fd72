/*
 * Aligns a prosthetic case to a gothic arch tracer registration. PrepareAction backs up state and
 * stamps an identity matrix under AestheticPlateMatrixOnLoad on each part lacking one.
 * FinalizeAction bakes each part's transformation into its mesh and resets MatrixToWorld. When
 * Registered is set, it also tilt-projects the jaw using the first non-identity part matrix.
 * Registered starts false and must be set before finalizing; UndoAction marks the input parts
 * unregistered again.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using DentalData.Services;
using DentalHelperLib;


namespace DentalProcessors
{
	public partial class GothicArchTracerRegistrationProcessor : IProcessor
	{
		public const string AestheticPlateMatrixOnLoadMetadataName = "AestheticPlateMatrixOnLoad";

		public GothicArchTracerRegistrationProcessor() : base()
		{
			this.ControlTypeName = "DentalProcessorControls.GothicArchTracer.GothicArchTracerRegistrationControl";

			this.Registered = false;

			this.m_DongleModuleID = (uint)9;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Wax);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Wax);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			// Every part type except the gothic arch tracer parts counts as indirectly modified,
			// so the tracer itself stays untouched while the rest of the case moves with it.
			var result = ToothPartTypeCollection.All;
			result.RemoveCollection(ToothPartTypeCollection.ProstheticGothicArchTracerParts);
			return result;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.Prosthetic);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (DongleSelfCheck(false))
			{
				return ToothPartTypeCollection.All;
			}

			return ToothPartTypeCollection.None;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (DongleSelfCheck(false))
			{
				return new List<Tooth>();
			}

			if (!ProstheticBiteTemplateChecks.IsOcclusalPlaneRegistrationSupported(tryTeeth))
			{
				return new List<Tooth>();
			}

			List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);

			if (result == null || result.Count == 0)
			{
				return result;
			}

			// setting priority to 0 if any tooth has already been registered
			foreach (Tooth t in result)
			{
				if (priority == 0)
				{
					break;
				}
				foreach (ToothPart tp in t.GetAllPartsByType(GetRequiredParts()))
				{
					if (tp.GetProcessorsUsed(this.GetType()))
					{
						priority = 0;
						break;
					}
				}
			}

			// A null mode rejects all teeth even though the base selection returned some.
			var mode = ProstheticBiteTemplateChecks.GetOcclusalPlaneRegistrationMode(result);
			if (!mode.HasValue)
			{
				return new List<Tooth>();
			}
			// The custom occlusal plane mode still offers the teeth, but at priority 0.
			if (mode == OcclusalPlaneRegistrationMode.ProstheticBiteTemplateWithCustomOcclusalPlaneRegistration)
			{
				priority = 0;
			}

			return result;
		}

		public override void PrepareAction()
		{
			base.LogPrepareActionCall();

			ProcessorExceptionReset();

			// The backup is taken before any part is touched, so undo restores the state from
			// before the metadata and axis changes below.
			UndoActionStoreBackup(false);

			PrepareActionForTeeth();

			foreach (ToothPart tp in this.GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
			{
				Matrix4? oldMatrix = tp.GetMeshData_Matrix4(AestheticPlateMatrixOnLoadMetadataName);

				// Only written when absent, so a matrix stored by an earlier run is kept.
				if (!oldMatrix.HasValue)
				{
					Matrix4? matrix = Matrix4.Identity;

					tp.SetMeshData_Matrix4(AestheticPlateMatrixOnLoadMetadataName, matrix);
				}
			}

			EstimateForwardAxis();
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();

			var accumulatedTransformation = Matrix4.Identity;

			foreach (ToothPart tp in this.GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
			{
				// Tracer parts are skipped entirely: they are not marked as processed, not baked,
				// and do not feed the tilt.
				if (ToothPartTypeCollection.ProstheticGothicArchTracerParts.Contains(tp.PartType))
				{
					continue;
				}

				tp.SetProcessorsUsed(this.GetType());

				// The mesh is baked first; MatrixToWorld is still read below before it is reset to
				// identity at the end of the loop.
				tp.ApplyTransformationToMesh();

				if (this.Registered)
				{
					tp.IsUnregistered = false;

					// Only the first part whose matrix is not identity supplies the tilt; later
					// parts do not change it.
					if (accumulatedTransformation.isIdentity)
					{
						accumulatedTransformation = tp.MatrixToWorld;
					}
				}

				tp.MatrixToWorld = Matrix4.Identity;
			}

			if (this.Registered)
			{
				// After the tilt, the occlusal axis is refreshed and the pending tilt-project flag
				// is cleared, in that order.
				GetJaw().TiltProject(accumulatedTransformation, "GothicArchTracerAlignment");
				GetJaw().SetAxisOcclusalAfterTiltProject();
				GetJaw().TiltProjectRequired = false;
			}
		}

		public override void UndoAction()
		{
			base.UndoAction();

			foreach (ToothPart tp in this.GetAllPartsForInput(false))
			{
				tp.IsUnregistered = true;
			}
		}

		public bool Registered { get; set; }

		static bool IsUnsegmentedJaw(ToothPart tp)
		{
			return tp.PartType == ToothPartType.Unsegmented;
		}

		/// <summary>
		/// Public and static, so the service instance is shared by all instances and can be
		/// replaced.
		/// </summary>
		public static IEstimatedForwardAxisMetaDataService EstimatedForwardAxisMetaDataService
			= DentalData.Services.EstimatedForwardAxisMetaDataService.DefaultInstance;
	}
}
