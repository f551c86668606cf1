// Stand-in for the host imaging library: the licence check. It refuses every component.
using ImageGear.Core;

namespace Licensing
{
    public enum LicensedFeature
    {
        CameraRAW
    }

    public static class ImGearLicense
    {
        /// <summary>Always refuses: throws an ImGearException with the NotLicensed code.</summary>
        public static void VerifyComponent(LicensedFeature feature, string component)
        {
            throw new ImGearException(ImGearErrorCodes.NotLicensed, "component " + feature + " is not licensed");
        }
    }
}
