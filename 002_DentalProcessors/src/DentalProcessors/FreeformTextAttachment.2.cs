/*
 * Text attachment subclass whose only change is that TreatModelBottomSpecial always returns false.
 */
using System.Windows.Forms;
using DentalConfiguration;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class FreeformTextAttachment : TextAttachment
    {
        public override bool TreatModelBottomSpecial()
        {
            return false;
        }
    }
}
