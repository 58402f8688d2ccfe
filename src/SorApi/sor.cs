/*
 * Declares the types that a client of a native library uses: result codes, callback delegates, a
 * callback table, connection states and market access flags. Each callback comes as a pair. One is
 * an internal delegate taking ref TImpl sender and IntPtr userdata, shaped for the native side.
 * The other is a public event delegate taking SorClient, shaped for managed subscribers.
 * CSorClientCallbacks groups one internal delegate of each kind.
 */
using System;

namespace SorApi
{
    /// <summary>
    /// Negative codes concern the DLL itself, zero is success, and positive codes concern
    /// certificate configuration, the certificate store and whether a certificate is available.
    /// </summary>
    public enum CAErrCode
    {
        ERR_DLLNotFound      = (-2),
        ERR_DLLUnknown       = (-1),
        ERR_Success          = 0,
        ERR_CertConfigFormat = 1,
        ERR_CertStore        = 2,
        ERR_NoAvailCert      = 3,
    }

    /// <summary>
    /// pkptr and pksz reach handlers as a raw pointer and a length, not as a managed array.
    /// </summary>
    internal delegate void OnSorUnknownMsgCodeCallbackDelegate(ref TImpl sender, IntPtr userdata, uint msgCode, IntPtr pkptr, uint pksz);
    public delegate void OnSorUnknownMsgCodeEvent(SorClient sender, uint msgCode, IntPtr pkptr, uint pksz);

    internal delegate void OnSorConnectCallbackDelegate(ref TImpl sender, IntPtr userdata, string errmsg);
    public delegate void OnSorConnectEvent(SorClient sender, string errmsg);

    internal delegate void OnSorApReadyCallbackDelegate(ref TImpl sender, IntPtr userdata);
    public delegate void OnSorApReadyEvent(SorClient sender);

    internal delegate void OnSorTaskResultCallbackDelegate(ref TImpl sender, IntPtr userdata, ref TImpl taskResult);
    public delegate void OnSorTaskResultEvent(SorClient sender, SorTaskResult taskResult);

    internal delegate void OnSorChgPassResultCallbackDelegate(ref TImpl sender, IntPtr userdata, string user, string result);
    public delegate void OnSorChgPassResultEvent(SorClient sender, string user, string result);

    internal delegate void OnSorRequestAckCallbackDelegate(ref TImpl sender, IntPtr userdata, uint msgCode, string result);
    public delegate void OnSorRequestAckEvent(SorClient sender, uint msgCode, string result);

    internal delegate void OnSorReportCallbackDelegate(ref TImpl sender, IntPtr userdata, string result);
    public delegate void OnSorReportEvent(SorClient sender, string result);

    internal delegate void OnSorClientDeleteCallbackDelegate(ref TImpl sender, IntPtr userdata);
    public delegate void OnSorClientDeleteEvent(SorClient sender);

    /// <summary>
    /// Holds exactly one delegate of each internal callback type, so adding a callback means a new
    /// delegate pair plus a new field here.
    /// </summary>
    internal struct CSorClientCallbacks
    {
        public OnSorUnknownMsgCodeCallbackDelegate OnSorUnknownMsgCodeCallback;
        public OnSorConnectCallbackDelegate OnSorConnectCallback;
        public OnSorApReadyCallbackDelegate OnSorApReadyCallback;
        public OnSorTaskResultCallbackDelegate OnSorTaskResultCallback;
        public OnSorChgPassResultCallbackDelegate OnSorChgPassResultCallback;
        public OnSorRequestAckCallbackDelegate OnSorRequestAckCallback;
        public OnSorReportCallbackDelegate OnSorReportCallback;
        public OnSorClientDeleteCallbackDelegate OnSorClientDeleteCallback;
    }

    /// <summary>
    /// Negative states are failures, zero is idle, and positive states climb from Linking to
    /// Connected to ApReady, so a value above zero means a link is in progress or up.
    /// </summary>
    public enum SorClientState
    {
        SorClientState_Disconnected   = (-1),
        SorClientState_LinkFail      = (-2),
        SorClientState_LinkBroken    = (-3),
        SorClientState_UnknownServer = (-4),
        SorClientState_SignonError   = (-5),
        SorClientState_ConnectError  = (-6),
        SorClientState_HeartbeatTimeout = (-7),
        SorClientState_Idle          = 0,
        SorClientState_Linking    = 1,
        SorClientState_Connected  = 2,
        SorClientState_ApReady    = 3,
    }
    /// <summary>
    /// Each flag is a single bit, so markets combine with bitwise OR: TwStk | TwFuo is 0x3, and
    /// None means no bit is set.
    /// </summary>
    public enum SorMktFlags
    {
        /* No access */
        None    = 0x0,
        /* Taiwan stock */
        TwStk   = 0x00000001,
        /* Taiwan futures & options */
        TwFuo   = 0x00000002,
        /* Foreign stock */
        FrStk   = 0x00000004,
        /* Foreign futures */
        FrFuo   = 0x00000008,
        /* Taiwan futures quotations */
        TwfQuot = 0x00000010,
	    /* China futures & options */
	    CnFuo   = 0x00000020,
    }
}
