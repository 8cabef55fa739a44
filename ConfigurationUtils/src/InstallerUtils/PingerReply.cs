using ZalneRen;
using System.Net;

namespace InstallerUtils {
	public class PingerReply {
		public IPAddress remoteIP;
		public IPAddress localIP;
		public DefaultValues.ErrorCodes cc;
		public PingerReply(IPAddress _remote, IPAddress _local) {
			remoteIP = _remote;
			localIP = _local;
		}
	}
}
