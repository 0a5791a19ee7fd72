/*
 * Places orthodontic brackets or attachments on mounted tooth models, on the buccal side or, when
 * DoLingualPlacement is set, on the lingual side. PrepareAction first sets that side from the
 * majority of the 0/1 flags that DoInitialPlacement wrote earlier into each tooth's Attachment or
 * Bracket part, so a rerun keeps the side used before. DoInitialPlacement then finds a surface
 * point on the ModelMounted part and builds the part's world matrix from it. The static helpers
 * trim bracket or attachment parts to their teeth under one change backup, and carry an attachment
 * along when its tooth's model has moved.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class OrthoBracketProcessor : LoadAttachmentProcessor
	{
		/// <summary>
		/// Placement side read by DoInitialPlacement; it starts from the application default and
		/// may be replaced in PrepareAction by what the teeth already store.
		/// </summary>
		public bool DoLingualPlacement;

		public OrthoBracketProcessor()
		{
			bool flag = false;
			// If any assignment below throws, flag stays false and the finally block disposes the
			// base before the exception propagates.
			try
			{
				// The same module number is checked against the dongle in
				// GetForbiddenReconstructionType.
				this.m_DongleModuleID = 37;
				this.MultithreadAction = true;
				this.ControlTypeName = "DentalProcessorControls.OrthoBracketProcessorControl";
				this.DoLingualPlacement = DentalData.Config.ApplicationSettings.OrthoBracketsLingualPlacementDefault;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Which ReconstructionTypes to forbid on tooth.
		/// </summary>
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// When the dongle check for module 37 fails, every reconstruction type is reported as
			// forbidden; when it passes, null is returned.
			if (!Module1.DongleActivatorCheckSyncT(37, 0))
			{
				return ReconstructionTypeCollection.All;
			}
			return null;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Bracket, ToothPartType.Attachment);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelMounted);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.Crown);
		}

		/// <summary>
		/// Which teeth this processor is applicable on. 
		/// <param name="tryTeeth">The teeth that need to be checked, if null then scene teeth to be checked.</param>
		/// <param name="priority">The priority of this processor in this situation, lower values indicate higher priority.</param>
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// A null base result is passed on as null, while every other refusal below returns a
			// new empty list. Teeth are kept only in ortho or study model mode, when the base
			// found at least one and OrthoBracketsAllowed is set.
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth == null)
			{
				return null;
			}
			if (!DentalData.Config.ApplicationSettings.OrthoMode && !DentalData.Config.ApplicationSettings.StudyModelMode)
			{
				return new List<Tooth>();
			}
			if (applicableTeeth.Count <= 0)
			{
				return new List<Tooth>();
			}
			if (!DentalProcessorDLL.OrthoBracketsAllowed)
			{
				return new List<Tooth>();
			}
			return applicableTeeth;
		}

		/// <summary>
		/// Called after the action on all teeth has been completed.
		/// </summary>
		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		/// <summary>
		/// Called before the action is performed on all teeth.
		/// Takes the placement side (lingual or not) from the majority of the placements stored on the teeth's parts.
		/// </summary>
		public override void PrepareAction()
		{
			// Throws a bare Exception, before base.PrepareAction runs, when brackets are not
			// allowed.
			if (!DentalProcessorDLL.OrthoBracketsAllowed)
			{
				throw new Exception();
			}
			base.PrepareAction();
			// num1 counts teeth whose stored flag is 1 (lingual); num2 counts those with any other
			// non-negative value.
			int num1 = 0;
			int num2 = 0;
			using (List<Tooth>.Enumerator enumerator = ApplicableTeeth.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					do
					{
						Tooth tooth = enumerator.Current;
						ToothPart part = null;
						// The Attachment part is read before the Bracket part; teeth with neither
						// are skipped.
						if (part == null)
						{
							part = tooth[ToothPartType.Attachment];
							if (part == null)
							{
								part = tooth[ToothPartType.Bracket];
								if (part == null)
								{
									continue;
								}
							}
						}
						int? parseInt = ((ViewerObject)part).GetMeshData_Int("OrthoDoLingualPlacement");
						// A missing value becomes -1, so teeth never placed by DoInitialPlacement
						// cast no vote.
						int num3 = (parseInt != null ? parseInt : -1).GetValueOrDefault();
						if (num3 < 0)
						{
							continue;
						}
						if (num3 == 1)
						{
							num1++;
						}
						else
						{
							num2++;
						}
					}
					while (enumerator.MoveNext());
					// With no votes the current DoLingualPlacement is kept. Ties go lingual: 2
					// lingual against 2 buccal gives true, while 2 against 3 gives false.
					if (num1 > 0 || num2 > 0)
					{
						this.DoLingualPlacement = ((num1 < num2) ? 0 : 1) != 0;
					}
				}
			}
		}

		public static void TrimToTeeth(List<Tooth> teeth)
		{
			// A null or empty part list means there is nothing to trim, and no backup is made.
			List<ToothPart> trimToTeethParts = GetTrimToTeethParts(teeth);
			if (trimToTeethParts != null && trimToTeethParts.Count > 0)
			{
				// The synchronizer is built over the parts before RunOnTeeth trims each tooth and
				// is disposed after it, so all the trims fall inside one backup.
				using (BackupUpcomingChangesSynchronizer backupUpcomingChangesSynchronizer = new BackupUpcomingChangesSynchronizer(trimToTeethParts))
				{
					IProcessor.RunOnTeeth(teeth, TrimToToothDel);
				}
			}
		}

		/// <summary>
		/// Instance forms of the static helpers, working on this processor's ApplicableTeeth.
		/// </summary>
		public void TrimToTeeth()
		{
			TrimToTeeth(ApplicableTeeth);
		}

		public List<ToothPart> GetTrimToTeethParts()
		{
			return GetTrimToTeethParts(ApplicableTeeth);
		}

		/// <summary>
		/// Collects one part per tooth, preferring the Bracket part over the Attachment part, which
		/// is the reverse of PrepareAction's order. Teeth with neither part add nothing, and a null
		/// teeth list gives null rather than an empty list.
		/// </summary>
		public static List<ToothPart> GetTrimToTeethParts(List<Tooth> teeth)
		{
			if (teeth == null)
			{
				return null;
			}
			List<ToothPart> toothParts = new List<ToothPart>();
			using (List<Tooth>.Enumerator enumerator = teeth.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					do
					{
						Tooth tooth = enumerator.Current;
						ToothPart part = null;
						if (part == null)
						{
							part = tooth[ToothPartType.Bracket];
							if (part == null)
							{
								part = tooth[ToothPartType.Attachment];
								if (part == null)
								{
									continue;
								}
							}
						}
						toothParts.Add(part);
					}
					while (enumerator.MoveNext());
				}
			}
			return toothParts;
		}

		public override void DoInitialPlacement(Tooth t, ToothPart p)
		{
			// Occlusal axis of the tooth, or (0,0,1) when it can't be normalized.
			Vec3 vec3_3 = t.AxisOcclusal.GetNormalized();
			if (vec3_3.isNaN_Or_Infinity || vec3_3.isZeroVector)
			{
				Vec3 vec3_0 = new Vec3(0, 0, 1);
				vec3_3 = vec3_0;
			}
			CPlane cPlane = new CPlane(vec3_3, 0);
			// The buccal axis is made perpendicular to the occlusal axis by projecting it onto the
			// plane through the origin with that normal, with (1,0,0) as the fallback.
			Vec3 vec3_4 = t.AxisBuccal;
			Vec3 vec3_5 = cPlane.projectVector(vec3_4);
			Vec3 vec3_6 = vec3_5.GetNormalized();
			if (vec3_6.isNaN_Or_Infinity || vec3_6.isZeroVector)
			{
				Vec3 vec3_1 = new Vec3(1, 0, 0);
				vec3_6 = vec3_1;
			}
			ToothPart toothPart = t[ToothPartType.ModelMounted];
			// Oriented box of the model's visible mesh, aligned to the occlusal and buccal axes;
			// it is taken before the lingual flip, so both sides use the same box.
			OBox3 oBox3 = ((ViewerObject)toothPart).GetBoundingBoxO_XY(vec3_3, vec3_6, FeatureLabel.MeshVisible, FeatureLabel.none);
			if (this.DoLingualPlacement)
			{
				// Lingual placement just reverses the direction; from here on vec3_6 points to the
				// side the part is placed on.
				vec3_6 = -vec3_6;
			}
			// The start point is the box centre projected onto the box face on the placement side;
			// a ray from there along the placement direction looks for the model surface.
			CPlane plane = oBox3.GetPlane(vec3_6);
			Vec3 center = oBox3.Center;
			Vec3 vec3_7 = plane.projectPoint(center);
			Ray ray = new Ray(vec3_7, vec3_6);
			ObjectPartInfo objectPartInfo = ((ViewerObject)toothPart).findRayIntersection(ray, 0, float.MaxValue);
			// When the outward ray finds no hit, an inward ray is tried; if that misses too, the
			// point on the box face is kept.
			if (objectPartInfo == null)
			{
				Vec3 vec3_8 = -vec3_6;
				ray = new Ray(vec3_7, vec3_8);
				objectPartInfo = ((ViewerObject)toothPart).findRayIntersection(ray, 0, float.MaxValue);
				if (objectPartInfo != null)
				{
					vec3_7 = objectPartInfo.LocationGlobal;
				}
			}
			else
			{
				vec3_7 = objectPartInfo.LocationGlobal;
			}
			// The attachment frame stored on load defaults to X=(1,0,0), Z=(0,0,1) and origin zero
			// when absent.
			Vec3? meshDataDirection = ((ViewerObject)p).GetMeshData_Direction("AttachmentAxisXOnLoad", false);
			Vec3 vec3_9 = new Vec3(1, 0, 0);
			Vec3 value = meshDataDirection.GetValueOrDefault(vec3_9);
			Vec3? meshDataDirection1 = ((ViewerObject)p).GetMeshData_Direction("AttachmentAxisZOnLoad", false);
			Vec3 vec3_10 = new Vec3(0, 0, 1);
			Vec3 value1 = meshDataDirection1.GetValueOrDefault(vec3_10);
			Vec3? meshDataPoint = ((ViewerObject)p).GetMeshData_Point("AttachmentZeroOnLoad", false);
			Vec3 vec3_11 = new Vec3(0, 0, 0);
			Vec3 vec31 = meshDataPoint.GetValueOrDefault(vec3_11);
			// The world matrix is the product of a matrix built from the part's stored load frame
			// and one built from a tooth frame whose X axis points against the placement direction
			// and whose Z axis follows the occlusal axis, with its origin at the surface point.
			Vec3 vec32 = vec3_3;
			Vec3 vec3_12 = new Vec3(0, 0, 0);
			Matrix4 matrix4 = Matrix4.TransformationToCoordinateSystem(-vec3_6, vec3_12, vec32, vec3_7);
			Vec3 vec3_13 = new Vec3(0, 0, 0);
			Matrix4 matrix41 = Matrix4.TransformationFromCoordinateSystem(value, vec3_13, value1, vec31);
			Matrix4 matrix42 = matrix41 * matrix4;
			((ViewerObject)p).MatrixToWorld = matrix42;
			// Records the side as 1 for lingual or 0 otherwise; PrepareAction counts these values
			// on the next run.
			int num = (this.DoLingualPlacement ? 1 : 0);
			int? nullable = num;
			((ViewerObject)p).SetMeshData_Int("OrthoDoLingualPlacement", nullable);
		}

		/// <summary>
		/// Works on the Attachment part only. Returns false when there is no Attachment part, when
		/// the tooth has no ModelMounted part, or when either part lacks the reference matrix.
		/// </summary>
		public static bool MoveBracketWithTooth(IProcessor m_processor, Tooth t)
		{
			ToothPart toothPart = t[ToothPartType.Attachment];
			if (toothPart != null)
			{
				ToothPart toothPart1 = t[ToothPartType.ModelMounted];
				if (toothPart1 == null)
				{
					return false;
				}
				// The attachment is added to the tooth's undo backup before its matrix changes;
				// this happens even when the method then returns false.
				m_processor.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(toothPart1.Tooth, toothPart, false);
				Matrix4 matrixToWorld = ((ViewerObject)toothPart).MatrixToWorld;
				// Each part's stored reference matrix is multiplied by its current world matrix. A
				// missing reference defaults to Zero, which makes the product zero, and the check
				// below rejects that.
				Matrix4? meshDataMatrix4 = ((ViewerObject)toothPart).GetMeshData_Matrix4("OrthoToothAttachmentReferenceMatrix");
				Matrix4 zero = Matrix4.Zero;
				Matrix4 value = meshDataMatrix4.GetValueOrDefault(zero) * matrixToWorld;
				matrixToWorld = ((ViewerObject)toothPart1).MatrixToWorld;
				Matrix4? int32Matrix4 = ((ViewerObject)toothPart1).GetMeshData_Matrix4("OrthoToothAttachmentReferenceMatrix");
				Matrix4 matrix4 = Matrix4.Zero;
				Matrix4 value1 = int32Matrix4.GetValueOrDefault(matrix4) * matrixToWorld;
				// The change is the inverse of the attachment's product times the model's product,
				// and it is multiplied onto the attachment's current world matrix.
				if (!value.isZero && !value1.isZero)
				{
					Matrix4 matrix41 = value1;
					Matrix4 matrix42 = value.Inverse() * matrix41;
					Matrix4 matrix43 = ((ViewerObject)toothPart).MatrixToWorld * matrix42;
					((ViewerObject)toothPart).MatrixToWorld = matrix43;
					return true;
				}
			}
			return false;
		}

		public bool MoveBracketWithTooth(Tooth t)
		{
			return OrthoBracketProcessor.MoveBracketWithTooth(this, t);
		}

		/// <summary>
		/// Adapts TrimToTooth to the object-typed callback that RunOnTeeth takes.
		/// </summary>
		private static void TrimToToothDel(object t)
		{
			TrimToTooth((Tooth)t);
		}
	}
}
