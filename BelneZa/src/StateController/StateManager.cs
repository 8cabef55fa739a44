using System;
using UICommunication;

namespace StateController
{
    /// <summary>
    /// The client's state as the service reports it in StateUpdated: the first byte is the
    /// current state, the next four (an int, as BitConverter writes it) the set of all states
    /// that hold, bit (1 &lt;&lt; state) for each.
    /// </summary>
    public class stateManager
    {
        public enum stateValue
        {
            online,
            cloudOffline,
            accessBlocked
        }

        public static stateValue getState(byte[] data)
        {
            return (data == null || data.Length < 1) ? stateValue.online : (stateValue)data[0];
        }

        /// <summary>
        /// -1 when the update carries no set of states.
        /// </summary>
        public static int getStateValues(byte[] data)
        {
            return (data == null || data.Length < 1 + sizeof(int)) ? -1 : BitConverter.ToInt32(data, 1);
        }
    }

    /// <summary>
    /// The messages the UI sends to the print service.
    /// </summary>
    public static class WsPrintSrvComm
    {
        public static class MessagesToService
        {
            /// <summary>
            /// The Active Directory data of the workstation, a JSON array of AdsInfo.
            /// </summary>
            public const int AdsDataResult = (int)UIComm.UItasks.SetAdsInformationInd;
        }
    }
}
