using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Use this class to read/write to Agilent Xlib I/O tracing. Will proxy
/// your write requests to \\.\pipe\agtTracePipe and 
/// read from \\.\pipe\agtTracePipeEcho.
/// </summary>
public sealed class AgtTraceHelper
{
    
    /// <summary>
    /// 262144 bytes is 256 KB; the note beside it says it must stay as it is, and nothing in this
    /// file uses it.
    /// </summary>
    public const uint PIPE_BUFFER_SIZE = 262144;         // Do not change.
    /// <summary>
    /// uint.MaxValue is passed as the wait time to mean no timeout, so ReadBlock blocks until data
    /// arrives or the read is aborted.
    /// </summary>
    public const uint INFINITE_TIMEOUT = uint.MaxValue;  // For Read timeouts.

    #region Interop Declarations

    //==================================================================
    // AgtTraceHelper interop functions
    //==================================================================

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    public static extern void agtTraceInitialize();

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    public static extern void agtTraceUninitialize();

    /// <summary>
    /// The caller owns outBuf and gives its size in outBufSize; outActualSize reports how much of
    /// it the helper used.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    public static extern int agtTraceWrite(StringBuilder outBuf, uint outBufSize, out uint outActualSize);

    /// <summary>
    /// First step of a read: blocks until a batch is waiting and reports its size in bytes in
    /// actualCount.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern int agtTraceReadWait(out uint actualCount, uint timeoutMsec);

    /// <summary>
    /// Second step of a read: copies actualCount bytes into a buffer the caller has already sized
    /// to actualCount.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern int agtTraceReadBuf(byte[] readBuf, uint actualCount);

    /// <summary>
    /// Third step of a read: must follow every successful wait, even if copying the buffer failed.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceReadAcknowledge();

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    public static extern void agtTraceAbort();

    /// <summary>
    /// The native getters return a byte, not a bool, and are turned into bool by ByteToBool so that
    /// any nonzero value counts as true.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetGlobalEnabledState();

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetGlobalEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern uint agtTraceGetParamBufferSize();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetParamBufferSize(uint maxBufSize);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetLogToIoMonitorState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetLogToIoMonitorState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetLogToFileState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetLogToFileState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetSfpEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetSfpEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetIviNetDriverEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetIviNetDriverEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetIviComDriverEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetIviComDriverEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetIviCDriverEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetIviCDriverEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetGDriverEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetGDriverEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetOtherDriverEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetOtherDriverEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetVisaComEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetVisaComEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetVisaEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetVisaEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetSiclEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetSiclEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern byte agtTraceGetSiclDetailEnabledState();
    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern void agtTraceSetSiclDetailEnabledState(bool state);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern int agtTraceWaitForTracingEnabled(uint timeoutMilliseconds);

    [DllImport(@"AgtTraceHelper.dll", ExactSpelling = true)]
    private static extern int agtTraceWaitForTracingNotEnabled(uint timeoutMilliseconds);


    /// <summary>
    /// The managed name differs from the exported symbol, so EntryPoint gives the exact native
    /// name.
    /// </summary>
    [DllImport(@"AgtTraceHelper.dll", EntryPoint = "agtTracingPause", ExactSpelling = true, CharSet = CharSet.Ansi)]
    public static extern void TracingPause();

    [DllImport(@"AgtTraceHelper.dll", EntryPoint = "agtTracingContinue", ExactSpelling = true, CharSet = CharSet.Ansi)]
    public static extern void TracingContinue();

    #endregion

    /// <summary>
    /// Represents all possible return codes.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// The numbers must match the codes the native helper returns, because IntToStatus maps
        /// them one to one.
        /// </summary>
        NoError = 0,
        BufferSizeError = 1,
        Timeout = 2,
        Aborted = 3,
        CreateFailed = 4,
        UnexpectedError = 5,
        /// <summary>
        /// Any code the helper returns outside 0..5 maps to this value, so callers never see a
        /// number the enum does not define.
        /// </summary>
        UndefinedErrorCode = 1000
    }

    /// <summary>
    /// Our marshal of a byte stream to a string built from Unicode characters.
    /// </summary>
    private static UnicodeEncoding s_encoding = new UnicodeEncoding();

    /// <summary>
    /// Explicit mapping rather than a cast, so that unknown native codes become UndefinedErrorCode
    /// instead of an undefined enum value.
    /// </summary>
    private static Status IntToStatus(int intStatus)
    {
        Status returnStatus = Status.UndefinedErrorCode;

        switch (intStatus)
        {
            case 0:
                returnStatus = Status.NoError;
                break;
            case 1:
                returnStatus = Status.BufferSizeError;
                break;
            case 2:
                returnStatus = Status.Timeout;
                break;
            case 3:
                returnStatus = Status.Aborted;
                break;
            case 4:
                returnStatus = Status.CreateFailed;
                break;
            case 5:
                returnStatus = Status.UnexpectedError;
                break;
            default:
                returnStatus = Status.UndefinedErrorCode;
                break;
        }
        return returnStatus;
    }

    /// <summary>
    /// This is a blocking function. It returns after the AgtTraceHelper has
    /// returned something, an error has occurred, or the timeout has expired.
    /// This string will represent a batch of couplets you should unpack until
    /// there are no characters left in readBuf.
    /// </summary>
    /// <param name="readBuf">Receives the constructed receive buffer.</param>
    /// <param name="timeoutMsec">How long should we wait for a read before timing out?</param>
    /// <returns>A status code related to the success or failure of the read wait.</returns>
    public static Status ReadBlock(out string readBuf, uint timeoutMsec)
    {
        int intHelperStatus = 0;
        // readBuf stays empty on timeout, abort or a failed copy, so callers can rely on it never
        // being null.
        readBuf = string.Empty;

        uint actualCount = 0;
        intHelperStatus = agtTraceReadWait(out actualCount, timeoutMsec);
        if (intHelperStatus == 0)
        {
            // If actualCount is 0, this is an empty array and readBuf comes back empty while the
            // status is still NoError.
            byte[] buf = new byte[actualCount];
            // The status of the copy is not returned: if the wait worked but the copy failed, the
            // method still reports NoError with an empty readBuf.
            int readCharStatus = agtTraceReadBuf(buf, actualCount);
            if (readCharStatus == 0)
            {
                // Bytes are decoded as UTF-16 little-endian, so every two bytes become one
                // character. For example, 8 bytes give a 4-character string.
                readBuf = s_encoding.GetString(buf);
            }
            // Acknowledges after every successful wait, whether or not the copy worked, so the
            // helper can release the batch.
            agtTraceReadAcknowledge();
        }
        return IntToStatus(intHelperStatus);
    }

    /// <summary>
    /// Stops pending queue reads. Do this before terminating your application.
    /// </summary>
    public static void TraceAbort()
    {
        // Releases threads blocked in ReadBlock, which then return a non-NoError status.
        agtTraceAbort();
    }


    // agtTraceGlobalEnabled
    /// <summary>
    /// Gets/sets global enabling for IO tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool GlobalEnabled
    {
        get { return ByteToBool(agtTraceGetGlobalEnabledState()); }
        set { agtTraceSetGlobalEnabledState(value); }
    }

    // agtTraceParamBufferSize
    /// <summary>
    /// Gets/sets the maximum parameter to log in bytes.
    /// For example, if 32 characters are written using viWrite()
    /// and the ParamBufferSize is set to 10, only 
    /// the first 10 characters are written.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static uint ParamBufferSize
    {
        get { return agtTraceGetParamBufferSize(); }
        // Takes effect only for processes started after the change, as the summary says.
        set { agtTraceSetParamBufferSize(value); }
    }

    // agtTraceLogToIoMonitor
    /// <summary>
    /// Gets/sets I/O Monitor Messaging for IO Tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool LogToIoMonitor
    {
        get { return ByteToBool(agtTraceGetLogToIoMonitorState()); }
        set { agtTraceSetLogToIoMonitorState(value); }
    }

    // agtTraceLogToFile
    /// <summary>
    /// Gets/sets file logging for IO tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool LogToFile
    {
        get { return ByteToBool(agtTraceGetLogToFileState()); }
        set { agtTraceSetLogToFileState(value); }
    }

    // agtTraceSfpEnabled
    /// <summary>
    /// Gets/sets SFP enabling for IO tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool SfpEnabled
    {
        get { return ByteToBool(agtTraceGetSfpEnabledState()); }
        set { agtTraceSetSfpEnabledState(value); }
    }

    // agtIviNetDriverEnabled
    /// <summary>
    /// Gets/sets IVI.NET driver call tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool IviNetDriverEnabled
    {
        get { return ByteToBool(agtTraceGetIviNetDriverEnabledState()); }
        set { agtTraceSetIviNetDriverEnabledState(value); }
    }

    // agtIviComDriverEnabled
    /// <summary>
    /// Gets/sets IVI.COM driver call tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool IviComDriverEnabled
    {
        get { return ByteToBool(agtTraceGetIviComDriverEnabledState()); }
        set { agtTraceSetIviComDriverEnabledState(value); }
    }

    // agtIviCDriverEnabled
    /// <summary>
    /// Gets/sets IVI.C driver call tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool IviCDriverEnabled
    {
        get { return ByteToBool(agtTraceGetIviCDriverEnabledState()); }
        set { agtTraceSetIviCDriverEnabledState(value); }
    }

    // agtGDriverEnabled
    /// <summary>
    /// Gets/sets G driver call tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool GDriverEnabled
    {
        get { return ByteToBool(agtTraceGetGDriverEnabledState()); }
        set { agtTraceSetGDriverEnabledState(value); }
    }

    // agtOtherDriverEnabled
    /// <summary>
    /// Gets/sets other driver call tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool OtherDriverEnabled
    {
        get { return ByteToBool(agtTraceGetOtherDriverEnabledState()); }
        set { agtTraceSetOtherDriverEnabledState(value); }
    }

    // agtVisaComEnabled
    /// <summary>
    /// Gets/sets Visa COM tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool VisaComEnabled
    {
        get { return ByteToBool(agtTraceGetVisaComEnabledState()); }
        set { agtTraceSetVisaComEnabledState(value); }
    }

    // agtVisaEnabled
    /// <summary>
    /// Gets/sets Visa tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool VisaEnabled
    {
        get { return ByteToBool(agtTraceGetVisaEnabledState()); }
        set { agtTraceSetVisaEnabledState(value); }
    }

    // agtSiclEnabled
    /// <summary>
    /// Gets/sets Sicl tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool SiclEnabled
    {
        get { return ByteToBool(agtTraceGetSiclEnabledState()); }
        set { agtTraceSetSiclEnabledState(value); }
    }

    // agtSiclDetailEnabled
    /// <summary>
    /// Gets/sets Sicl detail tracing.
    /// This value is read at process start up time only.
    /// Process should be relaunched to take effect on any changes.
    /// </summary>
    public static bool SiclDetailEnabled
    {
        get { return ByteToBool(agtTraceGetSiclDetailEnabledState()); }
        set { agtTraceSetSiclDetailEnabledState(value); }
    }

    // Wait for IO tracing to become enabled.
    public static Status WaitForTracingEnabled(uint timeoutMilliseconds)
    {
        int status = agtTraceWaitForTracingEnabled(timeoutMilliseconds);
        return IntToStatus(status);
    }

    // Wait for IO tracing to become disabled.
    public static Status WaitForTracingNotEnabled(uint timeoutMilliseconds)
    {
        int status = agtTraceWaitForTracingNotEnabled(timeoutMilliseconds);
        return IntToStatus(status);
    }

    /// <summary>
    /// Any nonzero byte is true, not only 1.
    /// </summary>
    private static bool ByteToBool(byte byteValue)
    {
        if (byteValue == 0)
        {
            return false;
        }
        return true;
    }
}
