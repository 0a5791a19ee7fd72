using System.Collections.Generic;
using DentalData;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DentalBaseDotNet;
using System.Windows.Media.Media3D;
using System.Windows;
using DentalHelperLib;
using DentalConfig;
using System.Windows.Markup;

using static DentalData.Module1;
using static DentalBaseDotNet.Module1;

namespace DentalProcessors
{
   // For PRimary TELESCOPEs
    public class PrimaryTelescopeProcessor : IProcessor
    {
		
		public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;
		
		public PrimaryTelescopeProcessor()
		{
			ControlTypeName = "DentalProcessorControls.PrimaryTelescopeProcessorControl";
			ModifiesOnlyOnePart = false;
			JawMovementAllowed = false;
			m_DongleModuleID = 10;
			m_UndoRedoControlInformation = new DentalHelperLib.UndoRedoControlInformation();
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.AbutmentWaxup);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.TelescopeScan_Crown, ToothPartType.Telescope, ToothPartType.GingivaScan) ;
		}


		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(ConstructionParam.TelescopeTopDiameter, ConstructionParam.TelescopeTopHeight, ConstructionParam.TelescopeTopChamferHeight, ConstructionParam.TelescopeTopOcclusalThickness, ConstructionParam.TelescopeTopWallThickness, ConstructionParam.TelescopeBaseDiameter, ConstructionParam.TelescopeBaseWallThickness, ConstructionParam.TelescopeBaseHeight, ConstructionParam.TelescopeChamferLDistance, ConstructionParam.TelescopeChamferOcclusalDistance, ConstructionParam.TelescopeChamferMesialDistance, ConstructionParam.TelescopeChamferBuccalDistance, ConstructionParam.AbutmentHeight, ConstructionParam.AbutmentMergingGap);
			// other ones were fixed and are not modified just to get constructionparameters saved 
		}


		/// <summary>
		/// Teeth without an abutment part, or without a wax-up part, are rejected whatever the base
		/// check returns.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? isApplicableBase = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);



			if (t.ImplantType == ImplantType.AbutmentWithoutScanbody)
			{
				if (t[ToothPartType.ImplantAbutment] == null)
				{
					// what the heck? neither waxup nor abutmenttooth selected! We can still do a waxup scan draw region from waxupscan
					return false;
				}
			}
			else
			{
				if (t[ToothPartType.Waxup] == null)
					return false;
			}


			if (t[ToothPartType.TelescopeScan_Crown] == null || t[ToothPartType.Telescope] != null)
				toothPriority = HighPriority;// 3.0_SR2 update: show with higher priority, otherwise user may be unhappy - at least there was always the scan button highlighted in my test cases
			return isApplicableBase;
		}




		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return ReconstructionType.PrimaryTelescopeCrown;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
            // Without licence module 10 every reconstruction type is forbidden.
            if (Module1.DongleActivatorCheckSyncT(10, 0))
                return null;
            else
                return ReconstructionTypeCollection.All;
        }

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// LicenseCheckState: 0 means not checked yet, 1 means failed, 2 means passed. The
			// licence is checked only once, and a failure forbids every part from then on.
			if (Module1.LicenseCheckState == 0)
			{
				Module1.LicenseCheckState = 1;
				if (Module1.DongleActivatorCheckSyncT(10, 0) == false) // license loss at runtime - just must not call a secret module function
				{
					Module1.DisableLicensedModules();
					return ToothPartTypeCollection.All;
				}
				else
					Module1.LicenseCheckState = 2;
			}
			else if (Module1.LicenseCheckState == 1)
				return ToothPartTypeCollection.All;
			// Merged parts other than the wax-up scan are forbidden.
			return ToothPartTypeCollection.MergedParts.Minus(ToothPartType.WaxupScan); // If one selects primary telescope processor, the waxup scan should not still be selected and visible, therefore we make it forbidden because it's a onefits1000_MergePart
		}


		public override void PrepareActionForTooth(Tooth t)
		{

			UndoActionStoreBackup(t, false); 

			TelescopeEditInterface tele = t[ToothPartType.Telescope] as TelescopeEditInterface;
			// IsEditEnabled for special tele handling
			if (tele != null)
				if (tele.IsDisposedViewerObject) // bugfix 1055
				{
					t.RemovePart(tele);
					tele.Dispose();
					tele = null;
				}
			if (tele != null)
			{
				tele.ReInitialize();
				// The backup is stored before editing is enabled, so the state before the edit can
				// be restored.
				tele.Backup_StoreData(false);
			}
			else
				tele = new TelescopeEditInterface(GetScene(), t);

			tele.IsEditEnabled = true;
			tele.SetColorAndOpacityByType();
			// Any earlier telescope scan crown is removed because editing replaces it.
			t.RemovePartByType(ToothPartType.TelescopeScan_Crown);

		}
		public override void UpdateActionForTooth(Tooth t)
		{
			TelescopeEditInterface tele = t[ToothPartType.Telescope] as TelescopeEditInterface;
			if (tele != null)
			{
				// Parameters come from the tooth rather than from preferences, so values the user
				// has already set are kept.
				tele.WriteTelescopeParamsFromTooth(); // not from Preference since we do not want to overwrite users values
				tele.UpdateAbutmentTopAxis();
				if (!tele.UseVertexColoring)
					tele.SetColorAndOpacityByType();
            }

        }

		static public void BlockOutTelescope(ToothPart tele, bool assureMinThickness)
		{
			if (tele != null)
			{
				// Reading TriangleCount is the only action taken here; assureMinThickness is not
				// used.
				_ = tele.TriangleCount;
			}
		}





		public List<TelescopeEditInterface> TelescopeEditInterfaces
		{
			get
			{
				TelescopeEditInterface tele;
				List<TelescopeEditInterface> ret = new List<TelescopeEditInterface>();
				foreach (Tooth t in ApplicableTeeth)
				{
					tele = t[ToothPartType.Telescope] as TelescopeEditInterface;
					if (tele != null)
						ret.Add(tele);
				}
				return ret;
			}
		}


		protected override void Dispose(bool disposing)
		{
			try
			{
				// The finally block makes sure the base Dispose runs even if disposing the undo
				// information throws.
				m_UndoRedoControlInformation?.Dispose();
				m_UndoRedoControlInformation = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}

}
