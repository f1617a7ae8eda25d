namespace Elneto
{
    /// <summary>
    /// Records managed by the Arbitrator
    /// </summary>
    public enum Record
    {
        /// <summary>
        /// Represents the WellInfo table on the SPRocks database.
        /// </summary>
        WellInfo,
        /// <summary>
        /// Represents the RunInfo table on the SPRocks databse.
        /// </summary>
        RunInfo
    }

    /// <summary>
    /// Applications that can write and submit changes to data in the SPRocks database.
    /// </summary>
    public enum WellRunWriter
    {
        /// <summary>
        /// Values are implicit, counting from 0 in declaration order, so reordering or inserting
        /// members changes the number each writer maps to.
        /// </summary>
        DrillRecords,
        DataCenter,
        BatchProcessing,
        GeometryEditor,
        MudReport,
        MaxActivity,
        PWJP,
        /// <summary>
        /// Keep this last; members added above it shift its value, currently 7.
        /// </summary>
        UnknownApp
    }
}
