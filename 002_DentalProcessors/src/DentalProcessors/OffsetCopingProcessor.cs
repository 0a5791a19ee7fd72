/*
 * Describes the processor that makes the offset part of a tooth from its abutment or
 * suprastructure. It tells the processing framework which parts it reads, which it changes and
 * which it forbids, and decides which teeth it applies to and with what priority. Configuration
 * switches can hide its control or turn it off completely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OffsetCopingProcessor : IProcessor
    {
        /// <summary>
        /// If any setting access throws, clean stays false and the base object is disposed in
        /// finally, so a half-built processor does not keep its resources.
        /// </summary>
        public OffsetCopingProcessor()
            : base()
        {
            estimator = null;
            bool clean = false;
            try
            {
                if (Config.ApplicationSettings.OffsetCopingProcessorShowControl)
                {
                    this.ControlTypeName ="DentalProcessorControls.NonInteractiveProcessorControl";                    
                }
                else
                {
                    this.ControlTypeName = null;
                }

                // Marks the action as one the framework may run in parallel.
                this.MultithreadAction = true;
                clean = true;
            }
            finally
            {
                if (!clean)
                    base.Dispose(true);
            }

        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection (ToothPartType.Offset);

        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.Ceramic);
            
        }
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();

        }
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Offset);
            
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.TetraimplantSuprastructure);
        }        
        /// <summary>
        /// Obtem todas as superfícies que não são válidas como entrada do processador.
        /// </summary>
        /// <returns>A coleção que descreve as superfícies que são consideradas inválidas como entrada do processador.</returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Every merged part type except the merged offset counts as forbidden input.
            return (ToothPartTypeCollection.MergedParts.Minus(ToothPartType.MergedOffset));            
        }

        /// <summary>
        /// Creates the estimator once, then reinitialises it with the current jaw on every call,
        /// before the base finalisation runs.
        /// </summary>
        public override void FinalizeAction()
        {
            if (estimator == null)
            {
                estimator = new MesialAxisEstimator();
            }
           estimator.init(this.GetJaw());

           base.FinalizeAction();
        }

        private MesialAxisEstimator estimator;

        /// <summary>
        /// Returns an empty list when either the offset-coping switch or the general coping switch
        /// is on.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (Config.ApplicationSettings.NoOffsetCopings || Config.ApplicationSettings.NoCopings)
                return new List<Tooth>();

            List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (ret != null && ret.Count > 0)
            {
                // When the base keeps a positive priority, it is dropped to 0 as soon as any
                // candidate that is not Idtoa still needs work. That means an abutment type with
                // no abutment part and not a metal coping, or an offset tooth that the base left
                // out of ret.
                if (priority > 0)
                {
                    foreach (Tooth t in tryTeeth)
                    {
                        if (t.ImplantType != ImplantType.Idtoa &&
                            ((t.ImplantTypeHasAbutment && t[ToothPartType.Abutment] == null && t.ReconstructionType != ReconstructionType.MetalCoping) ||
                            ( t.ReconstructionType == ReconstructionType.Offset && !ret.Contains(t))))
                        {
                            priority = 0;
                            return ret;
                        }
                    }
                }
                return ret;
            }
            return ret;
        }
        
        
        /// <summary>
        /// Verifica se um dente é compatível com as partes na entrada do processador. Nesta variante do método, 
        /// pode-se passar a prioridade para vizinhos do dente. 
        /// </summary>
        /// <param name="t">dente candidato.</param>
        /// <param name="toothPriority">prioridade para que os vizinhos do dente sejam também vislumbrados a fazerem parte da saída. Caso seja atribuido aqui, e o
        /// vizinho for um dente que contenha entrada na superfície que uma saída típica do processador modifica, o vizinho será obrigatoriamente parte da solução.</param>
        /// <returns></returns>

        public override Boolean? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref Int32 toothPriority)
        {
            // Only teeth reconstructed as offset are considered, so the base check never runs for
            // other teeth.
            if (t.ReconstructionType != ReconstructionType.Offset)
            {
                return false;
            }

            Boolean? ret = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            ToothPart p = GetPartForInput(t);
            // A tetraimplant suprastructure input is accepted only for an Idtoa tooth that owns
            // that part itself. Any other case rejects the tooth.
            if (p != null && p.PartType == ToothPartType.TetraimplantSuprastructure)
            {
                if (t.ReconstructionType == ReconstructionType.Offset && t.ImplantType == ImplantType.Idtoa)
                {
                    if (p.Tooth != t)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // An abutment-type tooth that still lacks its abutment part qualifies only if it has a
            // coping. It gets high priority when no offset exists yet and 0 when one does, and it
            // returns true outright when it holds no forbidden parts.
            if (t.ImplantType == ImplantType.Abutment && t[ToothPartType.Abutment] == null)
            {
                if (t[ToothPartType.Coping] != null)
                {
                    if (t[ToothPartType.Offset] == null)
                    {
                        toothPriority = HighPriority;
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                    if (t.GetPartsOfTypes(GetForbiddenParts()).Count == 0)
                    {
                        return true;
                    }
                    return ret;
                }
                return false;
            }
			return ret;
		}
    }
}
