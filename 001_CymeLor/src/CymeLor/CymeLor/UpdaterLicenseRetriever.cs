using GalneRo.Interfaces;
using GalneRo.Services;

namespace CymeLor
{
    /// <summary>
    /// The license key from the license file in the updater's folder.
    /// </summary>
    public class UpdaterLicenseRetriever : ILicenseRetriever
    {
        public string GetKey()
        {
            return UpdateSummaryService.UpdaterLicense;
        }
    }
}
