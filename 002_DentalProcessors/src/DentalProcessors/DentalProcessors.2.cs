#pragma warning disable 1591
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using System.Runtime.InteropServices;
using System.Linq;
using DentalBase;

namespace DentalProcessors{
	///<summary>
	///Dental LabCAD Processor OrthoToothSegmentationProcessor
	///</summary>
	public  class OrthoToothSegmentationProcessor : MultiToothSegmentationProcessor 
	{
		public  OrthoToothSegmentationProcessor () 
		{
			try
			{
				base.ControlTypeName = "DentalProcessorControls.Ortho.OrthoToothSegmentationProcessorControl";
				m_DongleModuleID = 0;
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}
		private  void DisposeManaged () 
		{
			ReleaseNative();
		}

		private  void ReleaseNative () 
		{
		}
		public override bool? DongleModuleCheckDirect (HashSet<int> activatedModules)
		{
			// The module is usable when either Solveren ortho support or the ortho study-model
			// licence is present.
			if ((!DentalProcessorDLL.SolverenOrthoSupported && !DentalProcessorDLL.OrthoStudyModelAllowed))
			{
				//The following delays the finalization of the current object. 
				global::System.GC.KeepAlive(this);
				return (false);
			}
			return (true);
		}
		
		public override DentalData.ToothPartTypeCollection GetSegmentedToothPartTypes () 
		{
			return new ToothPartTypeCollection(
				ToothPartType.TT_OrthoSegmentedTooth );
		}
		
		public override bool HasSegmentedToothPart (Tooth t) 
		{
			return (( GetSegmentedToothPart(t) != null ) );
		}
		
		public  virtual bool HasSegmentedToothPartForWizardPriorityCheck (Tooth t) 
		{
			// In Solveren ortho mode, with the setting that allows it, an ortho gingiva part alone
			// counts as segmented for the priority check, so such a jaw is not pushed to the
			// front.
			if ( Config.ApplicationSettings.SolverenOrthoMode && Config.ApplicationSettings.SolverenOrthoModeAllowWithoutOrthoSegmentedTooth && t[ ToothPartType.TT_OrthoGingiva ] != null )
			{
				global::System.GC.KeepAlive(this);
				return true;
			}
			
			return (( GetSegmentedToothPart(t) != null ) );
		}

		public override bool? IsApplicableTooth (Tooth t, List<Tooth> tryTeeth, ref int toothPriority) 
		{			
			if ( t == null)
			{
				return null;
			}

			// Wrong jaw. Could happen as this is a multiJawProcesssor
			if (_workingOnUpperJaw != null && ( t.IsUpper == null || t.IsUpper != _workingOnUpperJaw))
			{
				global::System.GC.KeepAlive(this);
				return false;
			}

			if (( 
				!Config.ApplicationSettings.SolverenOrthoMode && !Config.ApplicationSettings.OrthoMode
			    && !Config.ApplicationSettings.OrthoModeAllowForRestorative
			     ) == true)
			{
				global::System.GC.KeepAlive(this);
				return ( false );
			}
			
			if (t.ReconstructionType == ReconstructionType.RT_Unknown)
			{
				global::System.GC.KeepAlive(this);
				return ( null );
			}
			
			// Already segmented teeth drop to priority 0, so unsegmented teeth take the wizard's
			// lead.
			if (HasSegmentedToothPart(t))
			{
				toothPriority = 0;
			}

			VirtualExtractionOrCopyInWizardMode virtualOrthoCopyInWizard = t.GetConstructionParamAsEnum<VirtualExtractionOrCopyInWizardMode>(
				ConstructionParam.VirtualExtractionOrCopyInWizardMode, VirtualExtractionOrCopyInWizardMode.Disabled );
			
			VirtualExtractionInWizardMode virtualExtractionInWizard = t.GetConstructionParamAsEnum<VirtualExtractionInWizardMode>( 
				ConstructionParam.VirtualExtractionInWizardMode, VirtualExtractionInWizardMode.Disabled );
			
			// Both wizard modes must be non-negative, otherwise the tooth is rejected; a value of
			// zero or below then means neither virtual copy nor extraction is enabled for the
			// checks below.
			if ( virtualOrthoCopyInWizard >= 0 && virtualExtractionInWizard >= 0)
			{
				// A missing tooth marked for pre-prosthetics is only accepted when virtual copy or
				// virtual extraction in the wizard is enabled.
				if (t.ReconstructionType == ReconstructionType.RT_MissingToothMarkedForPreProsthetics
				    && virtualOrthoCopyInWizard <= 0 && virtualExtractionInWizard <= 0)
				{
					// not supported
					global::System.GC.KeepAlive(this);
					return ( false );
				}
				
				else if ( 
					!ReconstructionTypeCollection.TeethReconstructionTypesWhereASegmentableToothInTheScanDataIsExpected.Contains(
						t.ReconstructionType) && 
				 	(ReconstructionTypeCollection.Pontics.Contains(
						t.ReconstructionType) && virtualOrthoCopyInWizard <= 0  && virtualExtractionInWizard <= 0))
				{
					// not supported
					global::System.GC.KeepAlive(this);
					return ( false );
				}
			}
			else {
				// not supported
				global::System.GC.KeepAlive(this);
				return ( false );
			}
			// Null leaves the decision to other checks; this method itself only ever rejects or
			// stays undecided, never returns true.
			return ( null );
		}
			
		
		
		
		public override List<Tooth> GetApplicableTeeth (List<Tooth> tryTeeth, ref int priority) 
		{
			List< Tooth > applicableTooths = base.GetApplicableTeeth( tryTeeth, ref priority );
			if ( (Config.ApplicationSettings.SolverenOrthoMode || Config.ApplicationSettings.OrthoMode
			      || Config.ApplicationSettings.OrthoModeAllowForRestorative))
			{
				if (applicableTooths.Count != 0)
				{
					if (DentalProcessorDLL.OrthoVirtualSetupAllowed ||  DentalProcessorDLL.SolverenOrthoSupported)
					{
						int orthoJawHighPriority = base.HighPriority;
						// Outside plain ortho mode the jaw is never raised to high priority.
						if (!Config.ApplicationSettings.OrthoMode)
						{
							orthoJawHighPriority = 0;
						}
						else if (orthoJawHighPriority > 0 && Config.ApplicationSettings.SolverenOrthoMode && Config.ApplicationSettings.SolverenOrthoModeToothSetupInWizardRequireSelectNextStep)
						{
							// In Solveren mode with the select-next-step requirement, the high
							// priority is kept only when the user started the ortho workflow on
							// this jaw; a null flag counts as not started.
							orthoJawHighPriority = (applicableTooths[0].Jaw.OrthoWorkflowTriggeredByUser ?? false) ? orthoJawHighPriority : 0;
						}

						List<Tooth> listOfUpperTeeth = new List<Tooth>();
						List<Tooth> listOfLowerTeeth = new List<Tooth>();
					
						// Teeth with no known jaw side are dropped from both lists.
						foreach (Tooth tooth in applicableTooths)
						{
							if (tooth.IsUpper != null)
							{
								if (tooth.IsUpper == true)
								{
									listOfUpperTeeth.Add(tooth);
								}
								else
								{
									listOfLowerTeeth.Add(tooth);
								}
							}
						}
					
						// When bound to one jaw, that jaw's teeth are returned as they are and the
						// caller's priority is left unchanged.
						if (_workingOnUpperJaw != null)
						{
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
							return (_workingOnUpperJaw == true) ? listOfUpperTeeth : listOfLowerTeeth;
						}
					
						// The upper jaw is checked first, so with both jaws unsegmented the upper
						// one is returned with high priority and the lower one waits for a later
						// call.
						if ((listOfUpperTeeth.Count > 0 &&
						     !listOfUpperTeeth.All<Tooth>(HasSegmentedToothPartForWizardPriorityCheck)) == true)
						{
							priority = orthoJawHighPriority;
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
							return listOfUpperTeeth;
						}
					
						else if (listOfLowerTeeth.Count > 0 &&
						         !listOfLowerTeeth.All<Tooth>(HasSegmentedToothPartForWizardPriorityCheck) ==
						         true)
						{
							priority = orthoJawHighPriority;
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
						    return listOfLowerTeeth;
						}
						else if (listOfUpperTeeth.Count > 0 && listOfLowerTeeth.Count == 0)
						{
							//in this case, do not prioritise this jaw!
							priority = 0;
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
						    return listOfUpperTeeth;
						}
						else if (listOfLowerTeeth.Count > 0 && listOfUpperTeeth.Count == 0)
						{
							//in this case, do not prioritise this jaw!
							priority = 0;
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
						    return listOfLowerTeeth;
						}
						else
						{
							if ( !Config.ApplicationSettings.OrthoMode && priority > 0) {
								priority = 0;
							}
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
				}
			}

			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return new List<Tooth>();
		}
		
		public override ToothPartTypeCollection GetModifiedParts () 
		{
			ToothPartTypeCollection segmentedPartTypes = this.GetSegmentedToothPartTypes();
			ToothPartTypeCollection othersList = new ToothPartTypeCollection(
				ToothPartType.TT_CrownSegment,
				ToothPartType.TT_Gingiva, 
				ToothPartType.TT_OrthoSegmentedToothGingiva );
			
			// Modified parts are the segmented types plus crown segment and both gingiva types, so
			// every type the gingiva setting can produce is covered.
			ToothPartTypeCollection returnTypes = segmentedPartTypes.Join(othersList);
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return returnTypes;
		}
		
		public override ToothPartTypeCollection GetInputParts () 
		{
			ToothPartTypeCollection returnTypes = new ToothPartTypeCollection(
				ToothPartType.TT_Preparation,
				ToothPartType.TT_CastStumpManual,
				ToothPartType.TT_CastStumpAutomatic);
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return returnTypes;
		}
		
		public override string GetCorrectionMetaDataKeyForOcclusalAxis (Tooth t, [MarshalAs(UnmanagedType.U1)] bool includeToothNumber) 
		{
			string returnString = "OrthoSegmentedToothOcclusalAxis";
			
			if ((includeToothNumber) == true)
			{
				// Example: tooth 11 with the number included gives
				// "OrthoSegmentedToothOcclusalAxis_11".
				returnString = String.Concat( returnString, "_",t.ToothNumber );
			}
			
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return returnString;
		}
		
		public override ToothPartType? GenerateGingivaAfterSegmentationPartType (List<Tooth> teeth) 
		{
			if (DentalData.Config.ApplicationSettings.OrthoSegmentationCreateGingiva > 0)
			{
				// Setting 1 or below gives plain gingiva, 2 gives a crown segment, 3 or above
				// gives ortho segmented gingiva; 0 or below creates no gingiva at all.
				ToothPartType gingivaType = (Config.ApplicationSettings.OrthoSegmentationCreateGingiva >= 3)
				                          ? ToothPartType.TT_OrthoSegmentedToothGingiva
				                          : (Config.ApplicationSettings.OrthoSegmentationCreateGingiva <= 1)
				                          ? ToothPartType.TT_Gingiva
				                          : ToothPartType.TT_CrownSegment;
				
				//The following delays the finalization of the current object. 
				global::System.GC.KeepAlive(this);
				return ( gingivaType);
			}
			
			return null;
		}

		protected override void Dispose ([MarshalAs(UnmanagedType.U1)] bool disposing) 
		{
			// Managed cleanup and base disposal run for an explicit dispose; finalizer paths only
			// release native state. The base is disposed in both cases, even when cleanup throws.
			if (disposing)
			{
				try
				{
					DisposeManaged();
				}
				finally
				{
					base.Dispose(true);
				}
                return;
			}
			else
			{
				try
				{
					ReleaseNative();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
	
	///<summary>
	///Dental LabCAD Processor OrthoArchiverSelectNextStepProcessor
	///</summary>
	[ProcessorTypeMightNotExistInOlderVersions]
	public  class OrthoArchiverSelectNextStepProcessor : IProcessor 
	{
		public  OrthoArchiverSelectNextStepProcessor () 
		{
			try
			{
				base.ControlTypeName = "DentalProcessorControls.Ortho.OrthoArchiverSelectNextStepProcessorControl";
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}

		private  void ReleaseNative () 
		{
		}
		private  void DisposeManaged () 
		{
			ReleaseNative();
		}
		
		public override List<Tooth> GetApplicableTeeth (List<Tooth> tryTeeth, ref int priority) 
		{
			List<Tooth> returnList = base.GetApplicableTeeth(tryTeeth, ref priority);
			
			// Offered only in ortho or study-model mode and only when the base check found teeth;
			// otherwise an empty list is returned.
			if ((( !Config.ApplicationSettings.OrthoMode && !Config.ApplicationSettings.StudyModelMode) || returnList.Count == 0))
			{
				//The following delays the finalization of the current object. 
				global::System.GC.KeepAlive(this);

			    return new List<Tooth>();
			}
			return( returnList );
		}
		
		/// <summary>
		/// The next-step choice is never accepted on its own when the wizard closes.
		/// </summary>
		public override bool? GetAutoAcceptOnWizardClose () {
			return false;
		}

		protected override void Dispose ([MarshalAs(UnmanagedType.U1)] bool disposing) 
		{
			if (disposing)
			{
				try
				{
					DisposeManaged();
				}
				finally
				{
					base.Dispose(true);
				}
                return;
			}
			else
			{
				try
				{
					ReleaseNative();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
	
	///<summary>
	///Dental LabCAD Processor StudyModelSelectNextStepProcessor
	///</summary>
	[ProcessorTypeMightNotExistInOlderVersions]
	public  class StudyModelSelectNextStepProcessor : OrthoArchiverSelectNextStepProcessor 
	{
		public  StudyModelSelectNextStepProcessor () 
		{
		}
	}
	
	///<summary>
	///Dental LabCAD Processor OrthoArchAnimationProcessor
	///</summary>
	public  partial class OrthoArchAnimationProcessor : IProcessor 
	{
		private unsafe OrthoArchAnimationInternal* @internal;
		
		public unsafe OrthoArchAnimationProcessor () 
		{
			try
			{
				base.ControlTypeName = "DentalProcessorControls.Ortho.OrthoArchAnimationProcessorControl";
				base.JawMovementAllowed = false;
				m_DongleModuleID = 36;
				// The 120 bytes given here must match the size passed to delete below.
				OrthoArchAnimationInternal* allocated = (OrthoArchAnimationInternal*)Module1.@new(120ul);
				bool constructed = false;
				OrthoArchAnimationInternal* nativeRes;
				try
				{
					if (allocated != null)
					{
						DentalBase.dhe* secondArgument = Module1.alkj();
						DentalBase.dhe* firstArgument = Module1.alkk();
						// Native initialisation with 10 and the two values fetched just above; the
						// order alkj then alkk is kept as it stands.
						Module1.alkq((DentalBase.dhf*)allocated, 10, firstArgument, secondArgument);
						nativeRes = allocated;
					}
					else
					{
						nativeRes = null;
					}
					constructed = true;
				}
				finally
				{
					// If initialisation throws, the raw block is freed here so it does not leak
					// before the pointer is stored.
					if (!constructed)
					{
						Module1.delete((void*)allocated, 120ul);
					}
				}
				// The pointer is stored only after initialisation has finished, so the field never
				// holds a half-built object.
				@internal = nativeRes;
			}
			catch
			{
				// A failure in the constructor disposes the base before the exception is passed
				// on, as the object will never be returned.
				base.Dispose(true);
				throw;
			}
		}
		
		private  void DisposeManaged () 
		{
			ReleaseNative();
		}

		public override unsafe void PrepareAction ()
		{
			base.PrepareAction();
			// Both the study-model and virtual-setup licences are needed; without them the action
			// fails at once and native code is never reached.
			if ((DentalProcessorDLL.OrthoStudyModelAllowed && DentalProcessorDLL.OrthoVirtualSetupAllowed))
			{
				Module1.alkn((DentalBase.dhf*)@internal, false);
				//The following delays the finalization of the current object. 
				global::System.GC.KeepAlive(this);
			}
			else
			{
				throw new Exception();
			}
		}
		
		public override List<Tooth> GetApplicableTeeth (List<Tooth> tryTeeth, ref int priority) 
		{
			unsafe
			{			
				List< Tooth > returnList = base.GetApplicableTeeth(tryTeeth, ref priority);
				if (Config.ApplicationSettings.OrthoMode && returnList.Count != 0 &&
				    DentalProcessorDLL.OrthoStudyModelAllowed && DentalProcessorDLL.OrthoVirtualSetupAllowed)
				{
					// In Solveren ortho mode this step is never offered, even when licence and
					// teeth allow it.
					if (Config.ApplicationSettings.SolverenOrthoMode)
					{
						//The following delays the finalization of the current object. 
						global::System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
					
					// Only the first tooth of the list is read; the intermediate-step gingiva part
					// is preferred, and the segmented tooth is the fallback source of the step
					// count.
					ToothPart orthoSegSum = returnList[0][ToothPartType.TT_OrthoIntermediateStepToothGingiva];
					if (orthoSegSum == null)
					{
						orthoSegSum = returnList[0][ToothPartType.TT_OrthoSegmentedTooth];
						if (orthoSegSum == null)
						{
							//The following delays the finalization of the current object. 
							global::System.GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
					
					// Arch animation is offered only when the stored step count is 4 or more; a
					// missing "Ortho_IntermediateStepCount" counts as 0, so such a jaw is never
					// offered.
					if ((orthoSegSum.GetMeshData_Int( "Ortho_IntermediateStepCount" ) ?? 0) <= 3)
					{
						//The following delays the finalization of the current object. 
						global::System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
					return ( returnList );
				}
				//The following delays the finalization of the current object. 
				global::System.GC.KeepAlive(this);
				return new List<Tooth>();
			}
		}
		
		public override void FinalizeAction () 
		{
			base.FinalizeAction();
			Jaw jaw = GetJaw();
			ToothPartTypeCollection inputParts = GetInputParts();
			// Every input part of the jaw is marked as used by this processor, so later steps can
			// see that the animation ran over it.
			foreach(ToothPart tp in jaw.AllPartsOfTypes(inputParts))
			{
				tp.SetProcessorsUsed(typeof(OrthoArchAnimationProcessor));
			}
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
		}
		
		public override ToothPartTypeCollection GetInputParts () 
		{
			ToothPartTypeCollection returnTypes = new ToothPartTypeCollection(
				ToothPartType.TT_OrthoIntermediateStepToothGingiva,
				ToothPartType.TT_OrthoSegmentedTooth,
				ToothPartType.TT_OrthoIntermediateStepTooth);
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return returnTypes;
		}
		
		public override ToothPartTypeCollection GetModifiedParts () 
		{
			ToothPartTypeCollection returnTypes = new ToothPartTypeCollection(
				ToothPartType.TT_OrthoIntermediateStepToothGingiva,
				ToothPartType.TT_OrthoSegmentedTooth,
				ToothPartType.TT_OrthoIntermediateStepTooth);
			//The following delays the finalization of the current object. 
			global::System.GC.KeepAlive(this);
			return returnTypes;
		}

		protected override void Dispose ([MarshalAs(UnmanagedType.U1)] bool disposing) 
		{
			if (disposing)
			{
				try
				{
					DisposeManaged();
				}
				finally
				{
					base.Dispose(true);
				}
                return;
			}
			else
			{
				try
				{
					ReleaseNative();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}


}
#pragma warning restore 1591
