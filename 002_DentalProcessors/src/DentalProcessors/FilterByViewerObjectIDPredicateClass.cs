/*
 * Matches viewer objects by ID: SetViewerObjectID stores the ID, and Compare returns true only for
 * an object whose ViewerObjectID equals it.
 */
using System;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public class FilterByViewerObjectIDPredicateClass
    {
        public void SetViewerObjectID(Int32 id)
        {
            _id = (uint)id;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean Compare(DentalBaseDotNet.ViewerObject ob)
        {
            return (ob.ViewerObjectID == (int)_id);
        }
        private UInt32 _id;
    }
}
