/*
 * Defines build types with spaced numeric values (0, 100, 200, 300), the three node kinds, and the
 * network state of a licence. ClientLicenseTable casts BuildType to int to compare it with a
 * caller's build type, so these numbers are what callers pass.
 */
#pragma warning disable

namespace ZooCommon
{
  public enum LicenseBuildType
  {
    Unspecified = 0,
    Release = 100,
    Evaluation = 200,
    Beta = 300
  }

  public enum LicenseNodeType
  {
    Standalone,
    Network,
    CloudZoo
  }

  public enum LicenseStateType
  {
    None = 0,
    Network,
    NetworkCheckedOut
  }
}
