namespace DeviceManagement
{
    /// <summary>
    /// Names of the collected device values; their text is the key in the result dictionaries
    /// sent to the server (PRINTER_PDL is followed by a number, one key per language).
    /// </summary>
    public enum CollectData
    {
        COLLECT_TIME,
        ISPRINTER,
        PRINTER_STATUS,
        PRINTER_ERRORS,
        PRINTER_VENDOR,
        PRINTER_MODEL,
        PRINTER_SERIALNO,
        PRINTER_LOCATION,
        PRINTER_IEEE1284,
        PRINTER_MAC_ADDRESS,
        PRINTER_PDL,
        DRIVER_NAME,
        HWID,
        MARKER_BLACK,
        MARKER_CYAN,
        MARKER_MANGENTA,
        MARKER_YELLOW,
        TOTAL_IMPRESSION
    }
}
