/*
 * Holds a cut's native HCutObject pointer, its viewer object and its sorted tooth ids;
 * remove_from_viewer hides the cut and clears both references, so a repeat call does nothing.
 */
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalProcessors.ModelSegmentationCutControllerHelper
{
    public class HCut
    {
        internal unsafe HCutObject* obj;
        internal ViewerObject vobj;
        internal SortedSet<int> teeth;

        internal unsafe void remove_from_viewer()
        {
            if (vobj != null)
            {
                vobj.IsAddedToViewer = false;
                obj = (HCutObject*)0;
                vobj = null;
            }
        }
    }
}
