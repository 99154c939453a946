namespace IPDU_Config_Tool
{
    /// <summary>
    /// The check pages a PDU serves at /check.cgi?type=NAME to confirm a posted change.
    /// </summary>
    public enum CheckPostType
    {
        AlarmUpdateStatus,
        ExtAlarmUpdateStatus,
        DateTimeUpdateStatus,
        FirmwareUpdateStatus,
        CommString
    }
}
