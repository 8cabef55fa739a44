/*
 * Sends ICMP echo requests to a list of IPv4 addresses over one raw socket and reports, for each
 * address, whether a reply arrived. doPing registers one pingItem per address and sends each
 * request asynchronously. Two callbacks update the items: txCb marks each send complete and stamps
 * lastSent, and a self-renewing rxCb receive chain parses incoming packets, which pingResponse
 * matches to items by address. doPing waits until every send completes, then until every item has
 * a result or timeOut ms have passed since the last send. It then maps the statuses to error codes
 * and closes the socket, which ends the receive chain.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using ZalneRen;
using System.Security.Cryptography;
using System.Security;

namespace InstallerUtils {

    public class Pinger {

        /// <summary>
        /// Shared by doPing and both callbacks; created anew on each doPing call and closed at its
        /// end.
        /// </summary>
        private Socket icmpSock;
        /// <summary>
        /// Guards lastSent, which the send callback writes and doPing's timeout check reads.
        /// </summary>
        private object sync = new object();
        /// <summary>
        /// Items of the current doPing call; cleared before doPing returns.
        /// </summary>
        private List<pingItem> pingers = new List<pingItem>();
        /// <summary>
        /// The far-future start keeps doPing's timeout check from firing before any send has
        /// completed. Ping_sent overwrites it with the completion time of each send.
        /// </summary>
        private DateTime lastSent = new DateTime(2099, 1, 1);


        /// <summary>
        /// Payload carried by every echo request.
        /// </summary>
        private byte[] pingData = Encoding.ASCII.GetBytes("abababababababababababababababab");


        /// <summary>
        /// State of one address. identifier matches replies, pingSent is set once the send has
        /// finished or failed, and result stays INVALID_STATE while waiting; any other value ends
        /// the wait.
        /// </summary>
        private class pingItem {
            public DefaultValues.ErrorCodes result;
            public IcmpMessage.IPStat status;

            public IPAddress ip;
            public bool pingSent;
            public ushort identifier;

            public pingItem(IPAddress _ip, ushort _id) {
                this.ip = _ip;
                this.identifier = _id;

                this.pingSent = false;
                this.result = DefaultValues.ErrorCodes.INVALID_STATE;
            }
        }
        /// <summary>
        /// Carries the receive buffer through the asynchronous receive to rxCb.
        /// </summary>
        private class rxState {
            public byte[] buf;

            public rxState(byte[] _buf) {
                this.buf = _buf;
            }
        }


        /// <summary>
        /// Pings all addresses in parallel and returns codes keyed by address string. With
        /// onlyActive, only addresses that answered (OK) appear. Otherwise unreachable addresses
        /// map to DEVICE_NOT_FOUND and the rest, including timeouts, to CONNECTION_FAILED. An
        /// address that IPAddress.Parse rejects ends the send loop through the outer catch, so
        /// later addresses are not pinged.
        /// </summary>
        public Dictionary<string, DefaultValues.ErrorCodes> doPing(List<string> addresses, bool onlyActive, int timeOut = 1000, int ttl = 10) {

            Dictionary<string, DefaultValues.ErrorCodes> result = new Dictionary<string, DefaultValues.ErrorCodes>();
            double clTimeOut = timeOut;

            try {
                // On a raw ICMP socket each received packet includes its IPv4 header, which rxCb
                // strips.
                icmpSock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);

                IPEndPoint localEp = new IPEndPoint(IPAddress.Any, 0);
                icmpSock.Bind(localEp);

                icmpSock.DontFragment = true;
                icmpSock.Ttl = (short)ttl;
                EndPoint tmpEp = localEp;
                byte[] rxBuffer = new byte[100];
                rxState state = new rxState(rxBuffer);

                // The receive is armed before any request goes out, so replies to the first
                // requests are already being listened for; rxCb re-arms it after each packet.
                icmpSock.BeginReceiveFrom(rxBuffer, 0, 100, SocketFlags.None, ref tmpEp, new AsyncCallback(rxCb), state);

                foreach (string az in addresses) {
                    // Create IP
                    IPAddress az_ip = IPAddress.Parse(az);

                    // Generate the ICMP identifier and register the address
                    pingItem pi = new pingItem(az_ip, generateId());
                    lock (pingers) {
                        pingers.Add(pi);
                    }
                    try {
                        SendAsync(pi);
                    } catch (Exception ie) {
                        SimpleLog.Log.Error("Pinger: Trying IP: {0}, ex: {1}", az, ie.Message);
                        pi.result = DefaultValues.ErrorCodes.EXCEPTION;
                    }
                }
            } catch (Exception e) {
                // If the socket cannot be created, pingers stays empty, both waits end at once and
                // an empty dictionary is returned.
                SimpleLog.Log.Debug("DoPing: exception ", e);
            }

            // Wait for all pings to be sent
            while (this.pingers.Exists(p => p.pingSent == false)) {
                Thread.Sleep(100);
            }
            // The deadline is timeOut after the last completed send: a last send at 10:00:00.000
            // with timeOut 1000 gives 10:00:01.000.
            lastSent = lastSent.AddMilliseconds(clTimeOut);

            // Wait for all replies or the timeout
            while (this.pingers.Exists(p => p.result == DefaultValues.ErrorCodes.INVALID_STATE)) {
                Thread.Sleep(100);
                lock (sync) {
                    // Past the deadline, every unanswered item is marked timed out, and the break
                    // leaves the outer while loop.
                    if (lastSent < DateTime.Now) {
                        foreach (pingItem pi in this.pingers) {
                            if (pi.result == DefaultValues.ErrorCodes.INVALID_STATE) {
                                pi.result = DefaultValues.ErrorCodes.DEVICE_NOT_FOUND;
                                pi.status = IcmpMessage.IPStat.TimedOut;
                            }
                        }
                        break;

                    }
                }
            }

            foreach (pingItem pi in pingers) {
                // Duplicate addresses yield one entry, taken from the first matching item.
                if (result.ContainsKey(pi.ip.ToString()) == false) {
                    switch (pi.status) {
                        case IcmpMessage.IPStat.Success:
                            result.Add(pi.ip.ToString(), DefaultValues.ErrorCodes.OK);
                            break;
                        case IcmpMessage.IPStat.DestinationNetworkUnreachable:
                        case IcmpMessage.IPStat.DestinationHostUnreachable:
                        case IcmpMessage.IPStat.BadRoute:
                        case IcmpMessage.IPStat.DestinationUnreachable:
                            if (!onlyActive) {
                                result.Add(pi.ip.ToString(), DefaultValues.ErrorCodes.DEVICE_NOT_FOUND);
                            }
                            break;
                        // Covers TimedOut and every status not listed above.
                        default:
                            if (!onlyActive) {
                                result.Add(pi.ip.ToString(), DefaultValues.ErrorCodes.CONNECTION_FAILED);
                            }
                            break;
                    }
                }
            }
            SimpleLog.Log.Debug("doPing Finished. Found {0} active, {1} Timeout, {2} Other IP-addresses.",
                pingers.Count(p => p.status == IcmpMessage.IPStat.Success),
                pingers.Count(p => p.status == IcmpMessage.IPStat.TimedOut),
                pingers.Count(p => p.status != IcmpMessage.IPStat.Success && p.status != IcmpMessage.IPStat.TimedOut)
            );
            // Clearing leaves the instance ready for another call. Closing makes the pending
            // receive complete with ObjectDisposedException, which rxCb does not log.
            pingers.Clear();
            if (icmpSock != null) {
                icmpSock.Close();
            }
            return result;
        }

        /// <summary>
        /// Pings one address with TTL 32 and onlyActive false, so a finished run yields exactly one
        /// entry. An empty result, e.g. when the socket could not be opened, becomes EXCEPTION.
        /// </summary>
        public DefaultValues.ErrorCodes doPing(IPAddress IP, int timeOut = 2000) {
            Dictionary<string, DefaultValues.ErrorCodes> result = doPing(new List<string>() { IP.ToString() }, false, timeOut, 32);
            if (result.Count() == 1) {
                return result.First().Value;
            }
            return DefaultValues.ErrorCodes.EXCEPTION;
        }

        /// <summary>
        /// Matches an incoming ICMP message to a pending item and records its status; zeroing
        /// identifier marks the item as answered.
        /// </summary>
        private void pingResponse(IcmpMessage msg, IPEndPoint ep) {
            int hlen = 0;
            switch (msg.Type) {
                // ICMP Type 0 Echo Reply
                case 0:
                    // An echo reply counts only when both its source address and its echo
                    // identifier match the request.
                    pingItem pi = pingers.Find(ping => ping.ip.Equals(ep.Address));
                    if ((pi != null) && (pi.identifier == msg.Identifier)) {
                        pi.status = msg.IPStatus;
                        pi.identifier = 0;
                        pi.result = DefaultValues.ErrorCodes.OBJECTS_CHANGED;
                    }
                    break;

                case 3: {
                        // ICMP Type 3 Destination unreachable
                        Ipv4Header iphdr = Ipv4Header.Create(msg.Data, ref hlen);
                        pi = pingers.Find(ping => ping.ip.Equals(iphdr.DestinationAddress));
                        if (pi != null) {
                            if (pi.identifier == 0) SimpleLog.Log.Info("  rxCb(3): ALLREADY {0}", iphdr.DestinationAddress.ToString());
                            pi.status = IcmpMessage.IPStat.DestinationHostUnreachable;
                            pi.identifier = 0;
                            pi.result = DefaultValues.ErrorCodes.OBJECTS_CHANGED;
                        }
                    }
                    break;

                default:
                    SimpleLog.Log.Info("  rxCb({0}): {1}", msg.Type, ep.ToString());
                    break;
            }
            return;
        }



        /// <summary>
        /// Called from txCb after each send; moving lastSent forward pushes the shared deadline
        /// back.
        /// </summary>
        void Ping_sent(pingItem p) {
            p.pingSent = true;

            lock (sync) {
                lastSent = DateTime.Now;
            }
        }

        /// <summary>
        /// Combines two random bytes little-endian: {0x34, 0x12} gives 0x1234 = 4660.
        /// </summary>
        private ushort generateId() {
            RNGCryptoServiceProvider rngcp = new RNGCryptoServiceProvider();
            byte[] bi = new byte[2];
            rngcp.GetBytes(bi);
            return (ushort) (bi[0] + (bi[1] << 8));
        }

        private void SendAsync(pingItem p) {
            try {
                IPEndPoint remoteEp = new IPEndPoint(p.ip, 0);
                // Type 8, code 0 is an ICMP echo request.
                IcmpMessage msg = new IcmpMessage(8, 0, p.identifier, 0, pingData);
                byte[] msgBuffer = msg.GetBytes();
                icmpSock.SendBufferSize = msgBuffer.Length;
                icmpSock.BeginSendTo(msgBuffer, 0, msgBuffer.Length, SocketFlags.None, remoteEp, new AsyncCallback(txCb), p);
            } catch (SocketException se) {
                SimpleLog.Log.Error("Ping: SE " , se);
                // Setting pingSent here keeps doPing's first wait from blocking on a send that
                // never started, and the EXCEPTION result ends the second wait.
                p.result = DefaultValues.ErrorCodes.EXCEPTION;
                p.pingSent = true;
            } catch (Exception e) {
                SimpleLog.Log.Error("Ping: Ex ", e);
                p.result = DefaultValues.ErrorCodes.EXCEPTION;
                p.pingSent = true;
                
            }
        }
        private void txCb(IAsyncResult result) {
            pingItem pi = (pingItem) result.AsyncState;
            try {
                // A failed send is logged but still counted as sent. The item keeps INVALID_STATE
                // and ends by timeout.
                icmpSock.EndSendTo(result);
            } catch (Exception e) {
                SimpleLog.Log.Error("TX: Exception, ip: {0}, ex: {1}", pi.ip.ToString(), e.Message);
            }
            Ping_sent(pi);
        }
        private void rxCb(IAsyncResult result) {
            rxState state = null;
            IcmpMessage recvMsg = null;
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

            try {
                state = (rxState)result.AsyncState;
                int size = icmpSock.EndReceiveFrom(result, ref ep);

                if (size > 0) {
                    // The IHL field in the low nibble counts 32-bit words: a first byte of 0x45
                    // gives 5 << 2 = 20 header bytes.
                    int len = (state.buf[0] & 0x0F) << 2;

                    // At least the 8-byte ICMP header must follow the IP header.
                    if (size < len + 8) {
                        SimpleLog.Log.Info("  rxCb Wrong Length: {0}, {1}", ep.ToString(), size);
                        return;
                    }
                    // size now counts only the ICMP message that starts at offset len.
                    size -= len;
                    recvMsg = new IcmpMessage(state.buf, len, size);

                    pingResponse(recvMsg, (IPEndPoint)ep);
                }
                // Start receiving again
                byte[] rxBuffer = new byte[100];
                rxState nstate = new rxState(rxBuffer);
                // Re-arming with a fresh buffer keeps the receive chain going for later replies.
                icmpSock.BeginReceiveFrom(rxBuffer, 0, 100, SocketFlags.None, ref ep, new AsyncCallback(rxCb), nstate);

            } catch (SocketException se) {
                SimpleLog.Log.Info(" SE: {0}, rc: {1}", ep.ToString(), se.Message);

            } catch (Exception e) {
                // ObjectDisposedException is expected once doPing closes the socket.
                if (!(e is ObjectDisposedException)) {
                   SimpleLog.Log.Info(" Ex: {0}, rc: {1}", ep.ToString(), e.Message);
                }
            }
        }
    }
}
