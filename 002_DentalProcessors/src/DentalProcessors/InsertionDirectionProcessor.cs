/*
 * Defines the direction along which a restoration is inserted onto its teeth. The derived
 * processors (abutments, thimble crowns) choose where the axis is stored and which teeth take part;
 * this class finds the teeth, sets an axis on each tooth that has none (the common axis of the
 * teeth of its bridge), records the change on the parts and makes the bottoms of the teeth again
 * along their new axis, before it closes at the latest.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class InsertionDirectionProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>The teeth whose bottoms were made again in this run.</summary>
        protected List<Tooth> m_TeethWhereUpdateBottomsWasCalled = new List<Tooth>();

        protected AsyncOperationWatchDog m_WatchDog;

        /// <summary>Raised when an insertion direction changed, before the bottoms are made again; receivers add the teeth they updated themselves.</summary>
        public static event InsertionDirectionProcessorChangedEventHandler InsertionDirectionProcessorChanged;

        /// <summary>Raised when the user finished editing the insertion direction on a part.</summary>
        public static event InsertionDirectionEditActionFinishedEventHandler DirectionEditActionFinished;

        public InsertionDirectionProcessor()
        {
            ControlTypeName = "DentalProcessorControls.InsertionDirectionProcessorControl";
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return m_WatchDog; }
            set { m_WatchDog = value; }
        }

        #region what is read and written

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.CrownBottom);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.CrownBottom);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.MergedParts;
        }

        /// <summary>The parts whose teeth get their bottoms made again when the processor closes, if that has not happened yet.</summary>
        public virtual ToothPartTypeCollection GetPartsForUpdateBottomsBeforeProcessorClose()
        {
            return new ToothPartTypeCollection(ToothPartType.CrownBottom);
        }

        /// <summary>The bottom an insertion direction is shown on: the crown bottom, else the abutment bottom.</summary>
        public static ToothPart GetBottomFrom(Tooth t)
        {
            return t?[ToothPartType.CrownBottom] ?? t?[ToothPartType.AbutmentBottom];
        }

        #endregion

        #region which teeth

        /// <summary>A direction can be defined on a tooth that has something to be inserted onto.</summary>
        public virtual bool InsertionDirectionDefinitionPossible(Tooth t)
        {
            return t != null && (t[ToothPartType.Preparation] != null || GetBottomFrom(t) != null);
        }

        /// <summary>A definition is required while one of the teeth has no insertion axis.</summary>
        public virtual bool InsertionDirectionDefinitionRequired(List<Tooth> superApplicableTeeth)
        {
            return superApplicableTeeth != null && superApplicableTeeth.Any(t => !IsAxisInsertionDefined(t));
        }

        /// <summary>The teeth on which a direction can be defined; high priority while a definition is required.</summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth.Where(InsertionDirectionDefinitionPossible).ToList(), ref priority);
            if (InsertionDirectionDefinitionRequired(teeth))
                priority = HighPriority;
            return teeth;
        }

        #endregion

        #region the axis

        public virtual Vec3 GetAxisInsertion(Tooth t)
        {
            return t.AxisInsertion;
        }

        public virtual void SetAxisInsertion(Tooth t, Vec3 axis)
        {
            t.AxisInsertion = axis;
            SetProcessorUsed(t, axis);
        }

        public virtual bool IsAxisInsertionDefined(Tooth t)
        {
            Vec3 axis = GetAxisInsertion(t);
            return !axis.isNaN_Or_Infinity && !axis.isZeroVector;
        }

        /// <summary>
        /// The common axis of a bridge: the normalized sum of its teeth's defined insertion axes,
        /// else of their occlusal axes; NaN when no tooth has either.
        /// </summary>
        public virtual Vec3 AxisInsertionForBridge(List<Tooth> bridge)
        {
            Vec3 sum = Sum(bridge.Select(GetAxisInsertion));
            if (sum.isZeroVector)
                sum = Sum(bridge.Select(t => t.AxisOcclusal));
            return sum.isZeroVector ? Vec3.NaN : sum.GetNormalized();
        }

        private static Vec3 Sum(IEnumerable<Vec3> axes)
        {
            Vec3 sum = Vec3.Zero;
            foreach (Vec3 axis in axes)
            {
                if (!axis.isNaN_Or_Infinity)
                    sum += axis;
            }
            return sum;
        }

        /// <summary>Records on the tooth's modified parts that this processor set their axis (a NaN axis takes the record back).</summary>
        public void SetProcessorUsed(Tooth t, Vec3 axis)
        {
            foreach (ToothPart part in t.GetAllPartsByType(GetModifiedParts()))
            {
                if (axis.isNaN_Or_Infinity)
                    part.ClearProcessorsUsed(GetType());
                else
                    part.SetProcessorsUsed(GetType());
            }
        }

        #endregion

        #region the run

        /// <summary>
        /// A tooth without an insertion axis gets the common axis of the applicable teeth of its
        /// bridge (the teeth that share a part with it); a tooth joined to none, its own.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            if (IsAxisInsertionDefined(t))
                return;
            Vec3 axis = AxisInsertionForBridge(ToothSorter.FindBridges(ApplicableTeeth, true).FirstOrDefault(bridge => bridge.Contains(t)) ?? new ToothList { t });
            if (!axis.isNaN_Or_Infinity)
                SetAxisInsertion(t, axis);
        }

        /// <summary>Makes the bottoms of the teeth again that have not been made again in this run yet.</summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            ToothPartTypeCollection types = GetPartsForUpdateBottomsBeforeProcessorClose();
            List<Tooth> pending = ApplicableTeeth.Where(t => !m_TeethWhereUpdateBottomsWasCalled.Contains(t) && t.GetPartByType(types) != null).ToList();
            if (pending.Count > 0)
                UpdateBottoms(pending);
        }

        public virtual void UpdateBottoms(List<Tooth> teeth)
        {
            foreach (Tooth t in teeth)
            {
                if (!m_TeethWhereUpdateBottomsWasCalled.Contains(t))
                    m_TeethWhereUpdateBottomsWasCalled.Add(t);
            }
            UpdateBottomsOfTeeth(this, teeth, new List<Tooth>());
        }

        /// <summary>
        /// Makes the crown bottoms of the teeth again along their insertion axes, those that the
        /// calling insertion direction step keeps (a crown bottom processor runs for a moment, with
        /// no undo backup of its own, and readapts the models); the teeth that have no crown bottom
        /// are added to absentBottoms.
        /// </summary>
        public static void UpdateBottomsOfTeeth(IProcessor callingProcessor, List<Tooth> teeth, List<Tooth> absentBottoms)
        {
            var withBottom = new List<Tooth>();
            foreach (Tooth t in teeth)
            {
                if (t[ToothPartType.CrownBottom] != null)
                    withBottom.Add(t);
                else
                    absentBottoms.Add(t);
            }
            if (withBottom.Count == 0)
                return;
            using (var crownBottomProcessor = new CrownBottomProcessor())
            {
                crownBottomProcessor.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                crownBottomProcessor.WatchDog = (callingProcessor as IProcessorWithWatchDog)?.WatchDog;
                crownBottomProcessor.m_InsertionDirectionProcessor = callingProcessor as InsertionDirectionProcessor;
                crownBottomProcessor.Teeth = withBottom;
                crownBottomProcessor.m_FinalizeActionCallsReadaptModels = true;
                crownBottomProcessor.DoNonInteractivePrepareAndFinalizeAction();
            }
        }

        /// <summary>Tells the receivers that the insertion direction of the teeth changed; they add the teeth they updated themselves.</summary>
        public static void InvokeInsertionDirectionProcessorChangedEvent(IProcessor callingProcessor, List<Tooth> teeth, List<Tooth> teethThatWereUpdatedByEventRecievers)
        {
            InsertionDirectionProcessorChanged?.Invoke(callingProcessor, teeth, teethThatWereUpdatedByEventRecievers);
        }

        /// <summary>Hands the end of a direction edit on a part on to the receivers of DirectionEditActionFinished.</summary>
        public static void OnDirectionEditActionFinished(ToothPart source)
        {
            DirectionEditActionFinished?.Invoke(source);
        }

        #endregion

        #region how it is shown

        /// <summary>
        /// An insertion is problematic when the tooth has a bottom but no usable insertion axis, or
        /// one that points against its occlusal axis (the restoration would come from below).
        /// </summary>
        public static bool HasProblematicInsertion(Tooth t)
        {
            if (GetBottomFrom(t) == null)
                return false;
            Vec3 axis = t.AxisInsertion;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                return true;
            return !t.AxisOcclusal.isNaN_Or_Infinity && axis.Dot(t.AxisOcclusal) < 0;
        }

        public static Color GetInsertionColor(bool hasProblematicInsertion)
        {
            return hasProblematicInsertion ? Color.Red : Color.Green;
        }

        #endregion
    }
}
