/*
 * Runs a worker thread that sends robot packets over UDP and forwards every received datagram to
 * the redundancy loop. WorkerProc registers two handlers on ThreadPool.RobotUDPLoop, creates the
 * socket, and builds the destination from the RMCA_ROBOT_IP and RMCA_ROBOT_PORT environment
 * variables, with built-in defaults. It then alternates between taking loop events and polling the
 * socket. SendRobotUDPProto events carry outgoing packets, ResetUDPClient replaces the socket, and
 * QuitThread ends the loop and closes it. m_udpclient is shared by all these paths and is null
 * whenever creation failed or the socket was closed.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using RMClientAssist;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

public class RobotUDPThread : WorkerThread
{
    UdpClient m_udpclient;
    IPEndPoint m_udpEndPoint;

    byte[] m_udpcache = new byte[10240];
    int m_udpcacheLen = 0;
    const int Listen_SERVER_PORT = 60000;
    bool m_bConnecting = false;
    int rongyu_data3 = 0;

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
    public RobotUDPThread(EventLoop loop) : base(loop)
    {

    }

    protected override void WorkerProc()
    {
        Debuger.Log("RobotUDPThread", "RobotUDPThread Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "RobotUDPThread线程ID：" + GetCurrentThreadId());
        var loop = ThreadPool.RobotUDPLoop;
        loop.AddEvent((int)EventID.SendRobotUDPProto, OnSendProto);
        loop.AddEvent((int)EventID.ResetUDPClient, OnResetUDPClient);
        StartListenUDP();
        // Runs after StartListenUDP, so the socket exists before any send. A malformed variable
        // value makes IPAddress.Parse or int.Parse throw here, outside the loop's try.
        m_udpEndPoint = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("RMCA_ROBOT_IP") ?? "192.168.1.2"), int.Parse(Environment.GetEnvironmentVariable("RMCA_ROBOT_PORT") ?? "62102"));

        while (true)
        {
            BaseEvent ev = loop.GetEvent();

            // With no event pending, the socket is polled once, and the thread sleeps 1 ms only
            // when nothing was read, so a burst of datagrams is drained without pausing.
            if (ev == null)
            {
                try
                {
                    bool handled = false;

                    if (OnReceiveUDPProto())
                    {
                        handled = true;
                    }
                    if (false == handled)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
                catch (System.Exception ex)
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "RobotUDPThread", "Recv TCP or UDP Error\n");
                    Debuger.Error("RobotUDPThread", ex.Message + ex.StackTrace);
                }
            }
            else
            {
                if (ev.id == (int)EventID.QuitThread)
                {
                    break;
                }
                else
                {
                    // Every event other than QuitThread goes back to the loop through SendEvent,
                    // the same loop the two handlers were added to.
                    loop.SendEvent(ev);
                }
            }
        }
        OnDestroy();
        Debuger.Log("RobotUDPThread", "Exit RobotUDPThread");
    }

    void OnDestroy()
    {
        StopListenUDP();
    }

    bool OnReceiveUDPProto()
    {
        if (m_udpclient == null)
        {
            return false;
        }

        // Available is checked first so that the blocking Receive is only called when a datagram
        // is already waiting. The socket is never bound explicitly, so it gets its local port from
        // the first Send.
        if (m_udpclient.Available == 0)
        {
            return false;
        }

        IPEndPoint remoteIpEndPoint = null;

        var recvbytes = m_udpclient.Receive(ref remoteIpEndPoint);

        if (recvbytes != null && recvbytes.Length != 0)
        {
            // The posted event gets its own copy of the datagram; for example, a 64-byte datagram
            // becomes a 64-byte array.
            var data = new byte[recvbytes.Length];
            System.Array.Copy(recvbytes, data, recvbytes.Length);
            rongyu_data3++;
            RedundancyDownLinkEvent ev = new RedundancyDownLinkEvent();
            ev.data = data;
            ThreadPool.RedundancyLoop.PostEvent(ev);
        }
        return true;
    }

    void StopListenUDP()
    {
        try
        {
            if (m_udpclient != null)
            {
                m_udpclient.Close();
                m_udpclient = null;
                Debuger.Log("RobotUDPThread", "Udp Closed");
            }
        }
        catch (System.Exception ex)
        {
            Debuger.Log("RobotUDPThread", ex.Message);
        }
    }

    void OnSendProto(SendRobotUDPProtoEvent ev)
    {
        byte[] package = ev.data;
        try
        {
            if (m_udpclient != null)
            {
                m_udpclient.Send(package, package.Length, m_udpEndPoint);
            }
        }
        catch (System.Exception ex)
        {
            Debuger.Log("RobotUDPThread", "发送UDP包异常");
            Debuger.Log("RobotUDPThread", ex.Message + ex.StackTrace);
        }
    }

    void StartListenUDP()
    {
        try
        {
            if (m_udpclient != null)
            {
                StopListenUDP();
            }
            // A new, unbound client is created each time, so after a reset the next Send picks a
            // new local port.
            m_udpclient = new UdpClient();
            const uint IOC_IN = 0x80000000;
            const uint IOC_VENDOR = 0x18000000;
            // SIO_UDP_CONNRESET set to false stops an ICMP port-unreachable reply to an earlier
            // send from making a later Receive throw a connection-reset error. The call is made
            // only on Windows.
            uint SIO_UDP_CONNRESET2 = IOC_IN | IOC_VENDOR | 12;
            if (OperatingSystem.IsWindows())
                m_udpclient.Client.IOControl((int)SIO_UDP_CONNRESET2, new byte[] { Convert.ToByte(false) }, null);
            Debuger.Log("RobotUDPThread", "RobotUDPThread Udp Ready");
        }
        catch (System.Exception ex)
        {
            // On failure the client stays null, which turns both sends and receives into no-ops
            // until a reset succeeds.
            m_udpclient = null;
            Debuger.Log("RobotUDPThread", ex.Message);
        }
    }

    void OnResetUDPClient(ResetUDPClientEvent ev)
    {
        Debuger.Log("RobotUDPThread", "重置图传udp链接");
        this.StopListenUDP();
        this.StartListenUDP();
    }

    
}
