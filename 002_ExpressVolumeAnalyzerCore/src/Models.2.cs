namespace ExpressVolumeAnalyzer.Core;

/// <summary>
/// Roles of report columns, found by header, not by position.
/// </summary>
public enum LogicalColumn
{
    TrackingNumber,
    RecipientPostal,
    CommitDate,
    CommitTime,
    RecipientAddress,
    Status,
    Description
}

/// <summary>
/// How rows are chosen by commit date.
/// </summary>
public enum DateFilterMode
{
    MostCommon,
    AllDates,
    SpecificDate,
    BlankOrInvalid
}
