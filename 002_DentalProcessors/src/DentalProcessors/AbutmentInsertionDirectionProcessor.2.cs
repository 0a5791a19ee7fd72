using System;
using System.Collections.Generic;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
    /// <summary>
    /// Processor to define the insertion direction of implant abutments.
    /// </summary>
    public class AbutmentInsertionDirectionProcessor : InsertionDirectionProcessor
    {
        #region IProcessor members

        /***************************************************************************/

        /// <summary>
        /// Gibt die Teile zurück, die verändert werden, wenn der Processor auf einen Zahn angewandt wird.
        /// </summary>
        /// <returns>Modified Parts</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.AbutmentCopingTop,
                ToothPartType.AnatomicPart,
                ToothPartType.AxisAbutmentBottom);
        }

        /// <summary>
        /// Liefert die Teile, die erforderlich sind, um den Processor auf diese anwenden zu können.
        /// </summary>
        /// <returns>Required Parts</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.AbutmentCopingTop,
                ToothPartType.AnatomicPart);
        }

        /// <summary>
		/// Provides the parts which prevent the processor from being applied.
		/// </summary>
		/// <returns>Forbidden Parts</returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.MergedParts;
        }

        /// <summary>
        /// Returns ImplantType.ImplantAbutment;
        /// </summary>
        /// <returns>Required ImplantTypes</returns>
        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.ImplantAbutment);
        }

        /// <summary>
        /// Liefert die Teile zurueck, die die Resultate persistent machen.
        /// </summary>
        /// <returns>Parts that make the result persistent.</returns>
        public override ToothPartTypeCollection GetPartsForUpdateBottomsBeforeProcessorClose()
        {
            return new ToothPartTypeCollection(ToothPartType.AxisAbutmentBottom, ToothPartType.AbutmentCopingTop);
        }

        /// <summary>
        /// Stellt fest, ob eine Screw Hole Axis fuer die uebergebenen Zaehne definiert werden muss.
        /// </summary>
        /// <param name="superApplicableTeeth">Zu überprüfende Zahne.</param>
        /// <returns>True, falls eine Screw Hole Axis fuer die uebergebenen Zaehne definiert werden muss, ansonsten false.</returns>
        public override bool InsertionDirectionDefinitionRequired(List<Tooth> superApplicableTeeth)
        {

            // An empty or null list needs no definition. Otherwise one abutment tooth without a
            // top axis is enough.
            if (superApplicableTeeth == null || superApplicableTeeth.Count == 0)
            {
                return false;
            }

            foreach (Tooth t in superApplicableTeeth)
            {
                if ((t.ImplantType == ImplantType.ImplantAbutment) && (!t.AxisAbutmentTopDefined))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether the InsertionDirection Editor is applicable for the provided tooth;
        /// </summary>
        /// <param name="t">Tooth which is verified for applicability of the insertion direction editor;</param>
        /// <returns>Wether the InsertionDirection Editor is applicable;</returns>
        public override bool InsertionDirectionDefinitionPossible(Tooth t)
        {
            if (t == null)
            {
                return false;
            }
            if (ImplantTypeCollection.ImplantAbutments.Contains(t.ImplantType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the priority to zero if no insertion direction has to be defined for the applicable teeth.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> returnValue = base.GetApplicableTeeth(tryTeeth, ref priority);
            // A positive base priority is cleared once every abutment tooth already has its top
            // axis.
            if (priority > 0 && !InsertionDirectionDefinitionRequired(returnValue))
            {
                priority = 0;
            }
            return returnValue;
        }

        /// <summary>
        /// Sets provided Vec3 axis as the insertion direction / Shortest Viewing direction of provided tooth
        /// </summary>
        ///<param name="t">Tooth for Processorusage</param>
        ///<param name="axis">Normal vector as insertionDirection</param>
        public override void SetAxisInsertion(Tooth t, DentalBaseDotNet.Vec3 axis)
        {
            // Both axes get the same vector, so GetAxisInsertion returns it whether or not the top
            // axis counts as defined.
            t.AxisAbutmentTop = axis;
            t.AxisInsertion = axis;
            SetProcessorUsed(t, axis);
        }

        /// <summary>
        /// Provides the Insertion Direction of the given Tooth
        /// </summary>
        ///<param name="t">Tooth whose ScrewHoleDirection is requested</param>
        /// <returns>Insertiondirection as Vec3</returns>
        public override Vec3 GetAxisInsertion(Tooth t)
        {
            // Falls back to the general insertion axis while no abutment top axis is defined.
            if (t.AxisAbutmentTopDefined)
            {
                return t.AxisAbutmentTop;
            }
            else return t.AxisInsertion;
        }

        /// <summary>
        /// Supplies the best insertion direction of a bridge; 
        /// </summary>
        /// <param name="bridge">ProcessedTeeth which construct a bridge</param>
        public override Vec3 AxisInsertionForBridge(List<Tooth> bridge)
        {
            // Sums the valid tooth axes and normalizes the sum. For example, (0,0,1) plus (1,0,0)
            // gives about (0.707,0,0.707). Invalid or zero axes are ignored.
            Vec3 returnValue = new Vec3(0, 0, 0);
            foreach (Tooth t in bridge)
            {
                Vec3 tAxis;
                tAxis = t.AxisAbutmentTop;
                if (tAxis.isNaN_Or_Infinity || tAxis.isZeroVector)
                {
                    tAxis = GetAxisInsertion(t);
                }
                if (!tAxis.isNaN_Or_Infinity && !tAxis.isZeroVector)
                {
                    returnValue += tAxis;
                }
            }
            returnValue.Normalize();

            // When no valid axis is found, or opposite axes cancel out, the normalized sum is zero
            // or NaN, so the base calculation is used.
            if (returnValue.isNaN_Or_Infinity || returnValue.isZeroVector)
            {
                return base.AxisInsertionForBridge(bridge);
            }
            return returnValue;
        }

        /// <summary>
        /// True if the abutment top axis of the tooth is defined and otherwise false;
        /// </summary>
        ///<param name="t">Tooth verified for insertion direction;</param>
        /// <returns>True if the abutment top axis of the tooth is defined and otherwise false;</returns>
        public override bool IsAxisInsertionDefined(Tooth t)
        {
            return t.AxisAbutmentTopDefined;
        }

        /// <summary>
        /// Modifies the bottom of the provided teeth
        /// </summary>
        ///<param name="teeth">The teeth whose bottom is modified</param>
        public override void UpdateBottoms(List<Tooth> teeth)
        {
            List<Tooth> processedTeeth = new List<Tooth>();
            // Event handlers add the teeth they handled themselves to processedTeeth. Those teeth
            // are left out here, and if none remain the method returns.
            InsertionDirectionProcessor.InvokeInsertionDirectionProcessorChangedEvent(this, teeth, processedTeeth);
            if (processedTeeth.Count > 0)
            {
                List<Tooth> newTeethList = new List<Tooth>();
                foreach (Tooth t in teeth)
                {
                    if (!processedTeeth.Contains(t))
                    {
                        newTeethList.Add(t);
                    }
                }
                teeth = newTeethList;
                if (newTeethList.Count == 0)
                {
                    return;
                }
            }
            // The helper may run UpdateBottoms again with the same teeth. The local work is done
            // only when it returns false.
            if (!DentalHelperLib.IProcessor.TryRunFunctionWithArgumentsAvoidWindowsHangDetection(new Action<List<Tooth>>(this.UpdateBottoms), teeth))
            {
                try
                {
                    List<Tooth> remindTeeth = new List<Tooth>();
                    foreach (Tooth t in teeth)
                    {
                        ToothPart abutmentBottom = t[ToothPartType.AxisAbutmentBottom];
                        if (abutmentBottom != null)
                        {
                            // The shrunk gingiva part is taken off while the bottom is blocked
                            // out, and the same object is added back afterwards. Its minimum
                            // thickness marker is dropped.
                            ToothPart abutmentTop = t[ToothPartType.GingivaShrinked];

                            if (abutmentTop != null)
                            {
                                remindTeeth.Add(t);
                                if (!m_TeethWhereUpdateBottomsWasCalled.Contains(t))
                                {
                                    m_TeethWhereUpdateBottomsWasCalled.Add(t);
                                }
                                t.RemovePart(abutmentTop);
                                t.RemovePartByType(ToothPartType.MinThicknessMarker);
                            }

                            // Every tooth with an abutment bottom is recorded once, whether or not
                            // it has gingiva.
                            if (!m_TeethWhereUpdateBottomsWasCalled.Contains(t))
                            {
                                m_TeethWhereUpdateBottomsWasCalled.Add(t);
                            }
                            var watchDog = WatchDog;
                            Vec3 vec = t.AxisAbutmentTop;
                            // Blocks out the abutment bottom along the tooth's abutment top axis.
                            try
                            {
                                AbutmentBottomProcessor.BlockOutAbutmentTop(t[ToothPartType.AxisAbutmentBottom], vec, true, true, watchDog);
                            }
                            finally
                            {
                                if (abutmentTop != null)
                                {
                                    t.AddPart(abutmentTop);
                                }
                            }
                        }
                    }
                    if (remindTeeth.Count > 0)
                    {
                        // Only teeth whose gingiva was taken off and added back get the base
                        // bottom update.
                        base.UpdateBottoms(remindTeeth);
                    }


                }
                catch (Exception usedException)
                {
                    // Errors are reported with false as the second argument, and the rest of the
                    // batch is skipped without throwing.
                    ErrorReporting.HandleException(usedException, false);
                }

            }
        }

        #endregion IProcessor members
    }
}
