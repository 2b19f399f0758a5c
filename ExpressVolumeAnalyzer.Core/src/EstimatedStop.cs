/*
 * Describes one estimated delivery stop; AddressStatus turns the missing-address flag into a
 * display label.
 */
namespace ExpressVolumeAnalyzer.Core;

public sealed record EstimatedStop(
    string ZipCode, string Address,
    int PackageCount, string CommitDates, string CommitTimes, string Services,
    bool IsAddressMissing)
{
    public string AddressStatus =>
        IsAddressMissing ? "Unverified - address unavailable" : "Verified from report";
}
