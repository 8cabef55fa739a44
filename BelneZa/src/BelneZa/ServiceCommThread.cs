/*
 * Runs a background thread that keeps a connection to the local service through one
 * CompCommClient. The thread connects, reads messages until a read fails, and forwards each
 * message to Program.CreateUITask, then pauses and retries until stopped. Stop signals a
 * ManualResetEvent and interrupts the thread, then waits up to five seconds for it. SendMessage
 * can be called from other threads and is serialised by a lock. IsConnected reports a flag that
 * the worker sets while its read loop runs.
 */
using SimpleLog;
using CompCommunication;
using ZalneRen;
using UICommunication;
using System;
using System.Threading;

namespace BelneZa;

/************************************************************************************
/// <summary>
/// ReqName:ClientCore::ServiceCommThread
/// 
/// Description:
/// Declaration of the SubTaskThread class. Thread class for communication with the
/// core subtask thread.
/// </summary>
///
/// Function-Parameters:
/// None
///
/// Return-Value:
/// None
///   
///************************************************************************************/
class ServiceCommThread
{
    /************************************************
     *         protected member variables           *
     ************************************************/

    private Thread? _ServiceThread;
    /// <summary>
    /// Set by Stop and polled by the worker, both as a timed wait between retries and as the loop
    /// condition. Start resets it so that a restarted thread doesn't exit at once.
    /// </summary>
    private ManualResetEvent _ServiceThreadStopRequest = new ManualResetEvent(false);

    /// <summary>
    /// Shared by the worker thread, which connects and reads, and by callers of SendMessage on
    /// other threads.
    /// </summary>
    CompCommClient _CompCommClient = new CompCommClient();

    /// <summary>
    /// True only while the worker is inside its read loop; it is cleared on every path out of that
    /// loop.
    /// </summary>
    private bool _isConnected = false;
    public bool IsConnected() { return _isConnected; }

    private object syncServiceUsage = new Object();

    public ServiceCommThread() { }

    public void Start()
    {
        // Restarting stops any existing thread first, so two workers never use the client at once.
        if (_ServiceThread != null)
        {
            Stop();
        }

        _ServiceThreadStopRequest.Reset();
        _ServiceThread = new Thread(this.ServiceComm);
        _ServiceThread.Name = "GUI Service Thread";
        _ServiceThread.Start();
    }

    public void Stop()
    {
        if (_ServiceThread != null)
        {
            Log.Debug("Stopping service thread");
            _ServiceThreadStopRequest.Set();
            // Interrupt wakes the thread if it is blocked in a wait by throwing
            // ThreadInterruptedException, which ends ServiceComm through its outer catch.
            _ServiceThread.Interrupt();
            // Waits at most 5000 ms. On a timeout the reference is still dropped, so a thread that
            // finishes late is no longer tracked.
            if (!_ServiceThread.Join(5000))
                Log.Warning("Timed out waiting for the Service Thread to stop!");
            else
                Log.Debug("Service Thread Stopped");
            _ServiceThread = null;
        }
    }

    public void SendMessage(int cmd, byte[]? data)
    {
        // The lock keeps concurrent callers from interleaving writes on the one client; the
        // worker's reads don't take it.
        lock (syncServiceUsage)
        {
            // send messages to upper task
            _CompCommClient.SendMessage(cmd, data);
        }
    }

    /********************************************************************************
    /// <summary>
    /// ReqName:ServiceThread::ServiceComm
    /// 
    /// Description:
    /// Service thread function. The thread function communicates with the core
    /// subtask thread.
    /// </summary>
    ///
    /// Function-Parameters:
    /// None
    ///
    /// Return-Value:
    /// None
    ///   
    ///*******************************************************************************/
    private void ServiceComm()
    {
        _isConnected = false;
        try
        {
            do
            {
                // Ordinary exceptions are caught here and retried after a short wait.
                // ThreadInterruptedException is rethrown to the outer handler, so an interrupt
                // always ends the thread.
                try
                {
                    // Connects to the service on the local machine at the port in
                    // DefaultValues.pipePort.
                    if (_CompCommClient.Connect("localhost", DefaultValues.pipePort, 10, 1000))
                    {
                        Log.Debug($"UIClient Intercommunication: Connected to service");
                        _isConnected = true;

                        // communication loop
                        int uiCmd;
                        byte[]? msgData;
                        bool readResult;
                        do
                        {
                            readResult = _CompCommClient.Read(out uiCmd, out msgData);
                            if (readResult)
                            {
                                // Every message from the service is queued with onlyOneInstance
                                // set to true, which is passed on to UITaskThread.EnqEvent.
                                Program.CreateUITask(new UIComm.UIEvent((UIComm.UItasks)uiCmd, msgData), true);
                            }
                        } while (readResult);

                        _isConnected = false;
                        // Queued once per lost connection, after the flag is cleared, so handlers
                        // already see IsConnected as false.
                        Program.CreateUITask(new UIComm.UIEvent(UIComm.UItasks.ServiceDisconnected));
                    }

                    // Reached both when Connect fails and after a connection ends, so this message
                    // is also logged after disconnects. The 4000 ms wait that follows serves as
                    // the retry delay and as a check for a stop request.
                    Log.Debug($"UIClient Intercommunication: Connection failed");
                    // try again
                    // check if stop was requested while waiting
                    if (_ServiceThreadStopRequest.WaitOne(4000))
                    {
                        Log.Debug($"UIClient Intercommunication: Got signal to stop ServiceComm thread");
                        break;
                    }

                    if (OperatingSystem.IsWindows())
                    {
                        // On Windows, each failed or ended connection is followed by this
                        // platform-specific call before the next connect attempt.
                        Program.PlatformSpecificCalls?.CheckIfDorbeDexIsRunning();
                    }
                    
                }
                catch (ThreadInterruptedException)
                {
                    // break out of while loop below
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Debug($"UIClient Intercommunication: Caught exception. Waiting a bit and trying again.", ex);
                    // Waiting on the stop event instead of sleeping lets Stop cut this 500 ms
                    // pause short.
                    _ServiceThreadStopRequest.WaitOne(500);
                }
                // The loop condition, WaitOne(0), tests the stop event without blocking.
                _isConnected = false;
            } while (_ServiceThreadStopRequest.WaitOne(0) == false);
        }
        catch (ThreadInterruptedException)
        {
            // The usual shutdown path when Stop interrupts the thread during a wait.
            Log.Debug($"UIClient Intercommunication: Got ThreadInterruptedException to stop ServiceComm thread");
        }

        // Cleared again on exit, so IsConnected is false however the thread ended.
        _isConnected = false;
        Log.Debug($"UIClient Intercommunication: ServiceComm thread stopped");
    }

} //public class ServiceCommThread
