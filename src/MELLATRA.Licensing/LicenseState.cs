/*
 * Lists the states a license can be in, from Unknown to NoLicense.
 */
namespace MELLATRA.Licensing;
public enum LicenseState { Unknown, Active, Trial, Expired, Revoked, NoLicense }
