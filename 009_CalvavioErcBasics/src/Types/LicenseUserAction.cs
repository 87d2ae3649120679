/*
 * Names the license step a user can take, with None as the default value 0.
 */
namespace Calvavio.ErcBasics.Types;
public enum LicenseUserAction
{
    None,
    Activate,
    MoveLicense,
    RenewCertificate
}
