namespace ConfigInformation
{
    /// <summary>
    /// Where a queue's name carries the printer's sign id; the UI names the same two places
    /// SIGNID_NAME and NAME_SIGNID.
    /// </summary>
    public enum printerNameFormat
    {
        SIGNID_BEFORE,
        SIGNID_AFTER,
        SIGNID_NAME = SIGNID_BEFORE,
        NAME_SIGNID = SIGNID_AFTER
    }
}
