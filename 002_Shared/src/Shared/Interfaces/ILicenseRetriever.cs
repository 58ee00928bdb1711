/*
 * Contract for any source that supplies a license key as a plain string.
 */
namespace GalneRo.Interfaces
{
    public interface ILicenseRetriever
    {
        string GetKey();
    }
}
