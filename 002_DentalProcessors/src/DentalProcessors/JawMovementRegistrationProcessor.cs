/*
 * Registers a jaw movement recording. The OtherImplanttooth parts, together with the BiteFork on
 * their tooth, are moved by the registration matrix, and the jaw's tilt projection is then
 * recomputed from the result. PrepareAction records the jaw's TiltProjectMatrix every time it
 * runs. UndoAction restores that matrix before the base undo and then carries the objects tied to
 * the jaw along with any resulting change.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class JawMovementRegistrationProcessor : AdditionalScanRegistrationProcessor
	{
		/// <summary>
		/// The jaw's tilt projection as it was when PrepareAction last ran. UndoAction writes it
		/// back.
		/// </summary>
		private Matrix4 _jawTiltProjectMatrixBeforeProcessorStart;

		/// <summary>
		/// Only OtherImplanttooth and BiteFork are modified directly, but every type is reported as
		/// indirectly modified because FinalizeAction can tilt the whole jaw.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.OtherImplanttooth, ToothPartType.BiteFork);
			GC.KeepAlive(this);
			return result;
		}
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.OtherImplanttooth);  
		}

		public JawMovementRegistrationProcessor()
		{
		}

		public override void PrepareAction()
		{  
			LogPrepareActionCall();
			StoreIsUnregisteredBackup(false);
			// A prepared selection is kept, yet the tilt matrix is still recorded so undo has a
			// current value.
			if (_CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
			{
				_jawTiltProjectMatrixBeforeProcessorStart = GetJaw().TiltProjectMatrix;
				GC.KeepAlive(this);
				return;
			}

			// Unused parts are kept and not disposed, so undo can restore them. All inputs become
			// both "from" and "to" parts.
			UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
			_CurrentFromParts.Clear();
			_CurrentToParts.Clear();
			_CurrentFromParts.AddRange(GetAllPartsForInput());
			_CurrentToParts.AddRange(GetAllPartsForInput());
            _jawTiltProjectMatrixBeforeProcessorStart = GetJaw().TiltProjectMatrix;
			GC.KeepAlive(this);
		}

        public override void FinalizeAction()
		{
			// The matrix is validated before any part is touched.
			if (m_RegistrationMatrix.isNaN_Or_Infinity || m_RegistrationMatrix.isZero)
			{
				throw new ToothProcessorException("m_RegistrationMatrix is invalid");
			}

			foreach (ToothPart currentFromPart in CurrentFromParts)
			{
				currentFromPart.SetProcessorsUsed(GetType());
				currentFromPart.MatrixToWorld = m_RegistrationMatrix;
				currentFromPart.IsUnregistered = false;
				if (currentFromPart is null)
				{
					continue;
				}

				// The bite fork on the same tooth receives the same world matrix and registration
				// state.
				ToothPart nestedPartOfImplant = currentFromPart.Tooth[ToothPartType.BiteFork];
				if (nestedPartOfImplant != null)
				{
					nestedPartOfImplant.SetProcessorsUsed(GetType());
					nestedPartOfImplant.MatrixToWorld = m_RegistrationMatrix;
					nestedPartOfImplant.IsUnregistered = false;
				}
			}

			foreach (ToothPart currentToPart in CurrentToParts)
			{
				currentToPart.SetProcessorsUsed(GetType());
			}

			m_RegistrationMatrix = Matrix4.Identity;
			// When the jaw requires a tilt projection, the correction comes from the first from
			// part with a stored library-to-standard matrix: stored matrix times world matrix,
			// then inverted. A missing stored matrix defaults to zero, so that part is skipped.
			// After one projection the flag is cleared and the loop stops.
			if (GetJaw().TiltProjectRequired ?? false)
			{
				foreach (ToothPart currentFromPart in CurrentFromParts)
				{
                    Matrix4 matrixToWorld = ((ViewerObject)currentFromPart).MatrixToWorld;
                    Matrix4? meshData_Matrix = ((ViewerObject)currentFromPart).GetMeshData_Matrix4("JawMovementRegistrationMatrixLibraryToStandardCoordinateSystem");

                    Matrix4 zero = Matrix4.Zero;
					Matrix4 combinedMatrix = meshData_Matrix.GetValueOrDefault(zero) * matrixToWorld;
					if (combinedMatrix.isNaN_Or_Infinity || combinedMatrix.isZero)
					{
						continue;
					}

					GetJaw().TiltProject(combinedMatrix.Inverse(), "JawMovementRegistrationProcessor");
					GetJaw().TiltProjectRequired = false; 
					GetJaw().SetAxisOcclusalAfterTiltProject();
					 
					break;
				}
			}

			GC.KeepAlive(this);
		}

		public override void UndoAction()
		{
			// The current tilt matrix is captured, the one recorded in PrepareAction is restored,
			// and the base undo runs. Any difference between the before and after values is then
			// applied to the objects tied to the jaw.
			Matrix4 tiltProjectMatrixBefore = GetJaw().TiltProjectMatrix;
			GetJaw().TiltProjectMatrix = _jawTiltProjectMatrixBeforeProcessorStart;
			base.UndoAction();
            Matrix4 tiltProjectMatrixAfter = GetJaw().TiltProjectMatrix;
			if (!tiltProjectMatrixBefore.isAlmostEqual(tiltProjectMatrixAfter))
			{
				// The relative transform is before.Inverse() * after. If it is degenerate, nothing
				// is moved, but TiltProjectRequired is still set.
				Matrix4 valueForMarkupObjectsTransformation = tiltProjectMatrixBefore.Inverse()* tiltProjectMatrixAfter;
				if(!valueForMarkupObjectsTransformation.isNaN_Or_Infinity && !valueForMarkupObjectsTransformation.isZero)
				{
					GetJaw().MarkupObjectsTransformAllToothRelated(valueForMarkupObjectsTransformation);
					GetJaw().TransformDicomHeadScans(valueForMarkupObjectsTransformation);
					GetJaw().TransformAxisNasalIfStored(valueForMarkupObjectsTransformation);
					if (GetJaw().CutViewController != null)
					{
						GetJaw().CutViewController.TransformCut(valueForMarkupObjectsTransformation);
					}

					if(GetScene() != null)
					{
						GetScene().CustomViewsTransformByMatrix(valueForMarkupObjectsTransformation);
					}
					GetJaw().SmileDesignHelpersTransformAllToothRelated(valueForMarkupObjectsTransformation);
				}
				
				GetJaw().TiltProjectRequired = true;
			}
			GC.KeepAlive(this);
		}
		 
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				// priority restarts at 0, discarding the value from the base call, and only this
				// loop can raise it.
				priority = 0;
				_ = applicableTeeth[0].Jaw;
				for (int index = 0; index < applicableTeeth.Count; index++)
				{
					Tooth tooth = applicableTeeth[index];
					// Teeth without an OtherImplanttooth part are removed, and index-- keeps the
					// next tooth from being skipped.
					List<ToothPart> inputParts = tooth.GetAllPartsByType(GetInputParts());
					if (inputParts.Count == 0)
					{
						applicableTeeth.RemoveAt(index);
						index--;
						continue;
					}

					foreach (ToothPart allPartsByType in inputParts)
					{
						// Any unregistered input part, or any unregistered jaw scan on the same
						// tooth, makes the whole call return an empty list.
						if(allPartsByType.IsUnregistered ?? false)
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}

						foreach (ToothPart scanPart in tooth.GetAllPartsByType(ToothPartTypeCollection.ScanDataOfJaw))
						{
							if (scanPart.IsUnregistered ?? false)
							{
								GC.KeepAlive(this);
								return new List<Tooth>();
							}
						}
						
						// HighPriority while the part has not yet been processed by this processor
						// type, or when its state is null, which counts as true here.
						if ((allPartsByType.IsUnregistered ?? true) || !allPartsByType.GetProcessorsUsed(GetType()))
						{
							priority = HighPriority;
						}
					}
				}
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}
	}
}
