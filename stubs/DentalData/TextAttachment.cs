// Stand-in for the CAD host's text attachment of a model (DentalData.TextAttachment: a text cut into or
// raised on a mesh); not the host's code.
namespace DentalData
{
    public class TextAttachment
    {
        /// <summary>Whether the text on a model's bottom is placed by the model's own rules (not for a plain text).</summary>
        public virtual bool TreatModelBottomSpecial()
        {
            return false;
        }
    }
}
