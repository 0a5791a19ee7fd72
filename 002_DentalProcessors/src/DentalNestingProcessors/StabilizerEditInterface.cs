/*
 * Adapts a Stabilizer to the nesting edit interface; Create builds instances.
 */
using System;
using DentalNesting.ViewModels;
using DentalNesting;
using DentalBaseDotNet;

namespace DentalNestingProcessors
{
    [Serializable]
    public class StabilizerEditInterface : DentalNesting.IStabilizerEditInterface
    {
        private bool m_IsActive;

        public StabilizerEditInterface(Stabilizer stab) : base(stab)
        {
        }


        public static IStabilizerEditInterface Create(Stabilizer stab)
        {
            StabilizerEditInterface si = new StabilizerEditInterface(stab);
            return si;
        }


        public void StoreDataToStabilizer()
        {
        }

        public bool RestoreDataFromStabilizer()
        {
            return false;
        }

        /// <summary>
        /// Reads true only when the stored flag is set and the object is in the viewer; the setter
        /// stores only the flag.
        /// </summary>
        public override bool IsActive
        {
            get
            {
                return m_IsActive && IsAddedToViewer;
            }
            set
            {
                m_IsActive = value;
            }
        }

    }

}
