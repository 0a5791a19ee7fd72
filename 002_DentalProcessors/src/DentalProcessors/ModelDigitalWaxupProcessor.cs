using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class ModelDigitalWaxupProcessor: IProcessor
	{
		public bool? CloseProcessorRemovesPartsAgain;
		private List<ToothPart> results;
		private string _upperPath;
		private string _lowerPath;
		public ModelDigitalWaxupProcessor()
		{
			this.m_DongleModuleID = 18;
			base.InteractivityRequired = Config.ApplicationSettings.ModelDigitalWaxupRequiresInteractivity;
			this.MultithreadAction = false;
			this.ControlTypeName = "DentalProcessorControls.ModelDigitalWaxupProcessorControl";
			this.results = new List<ToothPart>();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection base_result = new ToothPartTypeCollection(ToothPartType.AllModel);
			return base_result;
		}
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (Module1.jtq == 0)
			{
				Module1.jtq = 1;
				if (!Module1.DongleActivatorCheckSyncT(18, 0))
				{
					Module1.auog();
					return ToothPartTypeCollection.All;
				}
				Module1.jtq = 2;
			}
			else if (Module1.jtq == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection();
		}
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.TeethWithoutReconstruction;
		}
		

		public override void FinalizeAction()
		{
            if (!Module1.DongleActivatorCheckSyncT(18, 0))
            {
                Module1.auog();
                return;
            }
            base.FinalizeAction();
			string lowerPath;
			string upperPath;
			ToothPartTypeCollection saveParts;
			
			saveParts = this.GetModifiedParts();
			lowerPath = this.LowerPath;
			upperPath = this.UpperPath;
			
			ModelBuilderHelper.SaveModelDigitalWaxups( this.GetJaw(),null, upperPath,lowerPath,saveParts);
		}
		/// <summary>
		/// This functions returns all model parts of the a tooth that are necessary for the digital waxup
		/// </summary>
		public virtual ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
		{
			ToothPartTypeCollection base_result = ToothPartTypeCollection.AnatomicParts;
			return base_result;
		}

		public virtual List<ToothPart> GetDigitalWaxupModelToothParts(Tooth t) 
		{
			ToothPartTypeCollection types;
			types = GetDigitalWaxupModelToothPartTypes(t);
			if (types != null && types.Count > 0)
			{
				List<ToothPart> base_result = t.GetAllPartsByTypeOrderedByTypeList(types);
				return base_result;
			}
			else
			{
				List<ToothPart> base_result = new List<ToothPart>();
				return base_result;
			}
		}

		//Kommunikationsmethoden
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.FullAnatomic);
		}
		public void DeleteResults()
		{
			if (this.results != null && this.results.Count>0)
			{
				foreach (ToothPart part in this.results)
				{
					foreach (Tooth tooth in part.Teeth)
					{
						tooth.RemovePart(part);
					}
					part.Dispose();
				}
				this.results.Clear();
			}
		}
		public IReadOnlyList<ToothPart> Results
		{
			get
			{
				return this.results;
			}
		}
		public string UpperPath
		{
			get
			{
				 return this._upperPath;
			}
			set
			{
				this._upperPath = value;
			}
		}
		public string LowerPath
		{
			get
			{
				return this._lowerPath;
			}
			set
			{
				this._lowerPath = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this._Dispose();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				this._Finalize();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		private void _Dispose()
		{
			_Finalize();
		}
		private void _Finalize()
		{
			if (this.CloseProcessorRemovesPartsAgain.GetValueOrDefault(true))
			{
				this.DeleteResults();
			}
		}
	}
}
