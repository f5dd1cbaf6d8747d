/*
 * Declares LicenseeCompany as a class with no fields or methods.
 */
namespace ZalvaNor.Belvora.Licensee
{
    public class LicenseeCompany
    {
    }
}
