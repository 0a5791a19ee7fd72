/*
 * Sets up an offset step for crown or abutment teeth that changes the reduced abutment from an
 * abutment scan or crown bottom, with the bottom border changed indirectly. Tooth selection adds
 * rules on top of the base processor: the per-tooth check filters by reconstruction and implant
 * type, and the list check then lowers the shared priority to zero when any tried tooth is not
 * ready. Finalization re-initialises a mesial axis estimator on the current jaw before the base
 * finalization runs.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class OffsetCopingProcessor : IProcessor
	{
		/// <summary>
		/// If any setup step throws, the finally block runs the base disposal on the partly built
		/// instance before the exception leaves the constructor.
		/// </summary>
		public OffsetCopingProcessor()
		{
			this.estimator = null;
			bool success = false;
			try
			{
				if (Config.ApplicationSettings.OffsetCopingProcessorShowControl)
				{
					base.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
				}
				else
				{
					base.ControlTypeName = null;
				}
				base.MultithreadAction = true;
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.AbutmentReduced
			});
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.BottomBorder
			});
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(new ReconstructionType[]
			{
				ReconstructionType.CrownOrAbutment
			});
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection rv = new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.AbutmentScan,
				ToothPartType.CrownBottom
			});
			GC.KeepAlive(this);
			return rv;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Forbids every merged part type except Abutment, so a tooth carrying any other merged
			// part is not offered.
			ToothPartTypeCollection rv = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.Abutment);
			GC.KeepAlive(this);
			return rv;
		}

		public override void FinalizeAction()
		{
			// The estimator is created once and kept; each finalization re-initialises it with the
			// jaw current at that time.
			if (this.estimator == null)
			{
				this.estimator = new MesialAxisEstimator();
			}
			this.estimator.init(base.GetJaw());
			base.FinalizeAction();
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> rv = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (rv != null && rv.Count != 0)
			{
				// A single unready tooth demotes the whole selection: a non-Ankylosis tooth whose
				// implant type has an abutment but which has no abutment scan and is not
				// provisional, or a crown or abutment tooth the base rejected. The list itself is
				// still returned.
				if (priority > 0)
				{
					foreach (Tooth tooth in tryTeeth)
					{
						if (tooth.ImplantType != ImplantType.Ankylosis && ((tooth.ImplantTypeHasAbutment && tooth[ToothPartType.AbutmentScan] == null && tooth.ReconstructionType != ReconstructionType.Provisional) || (tooth.ReconstructionType == ReconstructionType.CrownOrAbutment && !rv.Contains(tooth))))
						{
							priority = 0;
							break;
						}
					}
				}
				GC.KeepAlive(this);
				return rv;
			}
			GC.KeepAlive(this);
			return rv;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t.ReconstructionType != ReconstructionType.CrownOrAbutment)
			{
				GC.KeepAlive(this);
				return new bool?(false);
			}
			bool? isApplicableTooth = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			ToothPart partForInput = this.GetPartForInput(t);
			// A crown bottom input is accepted only for an Ankylosis tooth that owns that part
			// itself.
			if (partForInput != null && partForInput.PartType == ToothPartType.CrownBottom)
			{
				if (t.ReconstructionType != ReconstructionType.CrownOrAbutment || t.ImplantType != ImplantType.Ankylosis || !object.ReferenceEquals(partForInput.Tooth, t))
				{
					GC.KeepAlive(this);
					return new bool?(false);
				}
			}
			// An abutment tooth without a scan needs an abutment design. Its priority is high
			// while no reduced abutment exists yet and 0 once one does. When it has no forbidden
			// parts it is accepted whatever the base said.
			if (t.ImplantType == ImplantType.Abutment && t[ToothPartType.AbutmentScan] == null)
			{
				if (t[ToothPartType.AbutmentDesign] == null)
				{
					GC.KeepAlive(this);
					return new bool?(false);
				}
				if (t[ToothPartType.AbutmentReduced] == null)
				{
					toothPriority = base.HighPriority;
				}
				else
				{
					toothPriority = 0;
				}
				if (t.GetPartsOfTypes(this.GetForbiddenParts()).Count == 0)
				{
					GC.KeepAlive(this);
					return new bool?(true);
				}
			}
			GC.KeepAlive(this);
			return isApplicableTooth;
		}

		private MesialAxisEstimator estimator;
	}
}
