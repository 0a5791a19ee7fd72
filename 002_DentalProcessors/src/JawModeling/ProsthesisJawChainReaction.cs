using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    public partial class ProsthesisJawChain
    {
        public override bool ReactToToothPartTransformation(ToothPart tp, ref Matrix4 mat)
        {
            return false;
        }
    }
}
