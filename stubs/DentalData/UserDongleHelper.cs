// Stand-in for the CAD host's DentalData.UserDongleHelper (the licence modules of the user's steps); not the host's code.
namespace DentalData
{
    public static class UserDongleHelper
    {
        /// <summary>The licence module of a step (the denture steps are module 9, as their own checks ask).</summary>
        public enum UserModuleID
        {
            ProstheticBaseBottomProcessor = 9,
        }
    }
}
