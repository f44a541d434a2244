namespace NorvoLor
{
    /// <summary>
    /// Record types of a log entry's first byte. A data entry holds the battery percentage there,
    /// so every record type lies above 100.
    /// </summary>
    public enum LogDataByte
    {
        TimeStamp = 0xF0,
        TimeStamp2 = 0xF1,
        SamplePeriod = 0xF2,
        CalLeft = 0xF3,
        CalRight = 0xF4,
        CalTC = 0xF5,
        AdvRate = 0xF6,
        JibZeroLeftFront = 0xF7,
        JibZeroLeftRear = 0xF8,
        JibZeroRightFront = 0xF9,
        JibZeroRightRear = 0xFA,
        W2Status = 0xFB
    }
}
