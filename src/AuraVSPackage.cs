/*
 * Holds the fixed identifiers for the package and its command set, each GUID kept as a constant
 * string and as a Guid parsed from that string.
 */
namespace AuraVS
{
    using System;

    internal static class PackageGuids
    {
        public const string guidAuraPackageString = "a1b2c3d4-e5f6-7890-abcd-ef1234567890";
        public const string guidAuraCommandSetString = "b2c3d4e5-f6a7-8901-bcde-f01234567891";
        public static readonly Guid guidAuraPackage = new Guid(guidAuraPackageString);
        public static readonly Guid guidAuraCommandSet = new Guid(guidAuraCommandSetString);
    }

    internal static class PackageIds
    {
        public const int OpenPanelCommandId = 0x0102;
    }
}
