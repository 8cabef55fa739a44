namespace WSProperties
{
    /// <summary>
    /// An event for the WSManager thread.
    /// </summary>
    public class WSEvent
    {
        public enum WSEventID
        {
            Timeout,
            WSNewNetwork,
            WSSendNotification
        }

        public WSEventID ID;
        // The IP configuration changed, so the notification sends the full network description.
        public bool newIPConfig;
        public string networkId;
        public bool onTenantNetwork;

        public WSEvent(WSEventID id, bool newIPConfig = false)
        {
            ID = id;
            this.newIPConfig = newIPConfig;
        }
    }
}
