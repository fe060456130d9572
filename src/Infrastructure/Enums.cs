namespace Infrastructure.Common.Enums
{
    public enum LordaliaLogType { Exception }

    public enum LordaliaLogCategory { Data }

    /// <summary>
    /// Where a venue token's key comes from.
    /// </summary>
    public enum VenueKeySource { PCKey }
}
