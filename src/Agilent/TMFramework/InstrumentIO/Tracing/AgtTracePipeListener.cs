using System;
using System.Threading;
using System.Collections;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    // ********************************************************
    // Name: AgtTracePipeListener
    // Purpose:     Class that listens to agtTracePipe events.
    //              Only 1 ExtenstionInfo object may subscribe
    //              to agtTracePipe. This is the component that
    //              formats and send these messages to IO monitor.
    // ********************************************************
    internal class AgtTracePipeListener
    {
        #region Member Data
        /// <summary>
        /// Holds the read threads that were started; it keeps them referenced but is never used to
        /// join them.
        /// </summary>
        private ArrayList m_threadList;
        /// <summary>
        /// Static, so only one read thread runs across all listener instances; it is never set back
        /// to false, so a second StartPipeListening after that thread exits starts no new one.
        /// </summary>
        private static Boolean m_readThreadActive = false;
        private Boolean m_stopListening;
        private Boolean m_threadExit;
        /// <summary>
        /// Queue.Synchronized makes single calls thread-safe, but a Count check followed by Enqueue
        /// is not atomic as a pair.
        /// </summary>
        private static Queue m_synchronizedMessageQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// Manual reset: it stays signalled after Set until the client resets it, so the reader
        /// only ever sets it.
        /// </summary>
        private static ManualResetEvent m_queueNotEmptyEvent = new ManualResetEvent(false);
        /// <summary>
        /// The client sets this to let a blocked reader add to a full queue; the reader resets it
        /// when the queue fills again.
        /// </summary>
        private static ManualResetEvent m_queueReady = new ManualResetEvent(false);
        /// <summary>
        /// Static flag read by the reader while the queue is full; clearing it makes the reader
        /// drop the waiting batch and read on.
        /// </summary>
        private static bool m_monitoring = false;
        #endregion

        #region Constructors

        // ********************************************************
        // Name: AgtTracePipeListener::AgtTracePipeListener
        //
        // Purpose: Constructor
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public AgtTracePipeListener()
        {
            m_threadList = new ArrayList();
            m_stopListening = false;
            m_threadExit = false;
        }
        #endregion

        #region Properties

        // ********************************************************
        // Name: AgtTracePipeListener::SynchronizedMessageQueue
        //
        // Purpose: Contains Messages not yet formatted for IOM.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public static Queue SynchronizedMessageQueue
        {
            get
            {
                return m_synchronizedMessageQueue;
            }
        }

        // ********************************************************
        // Name: AgtTracePipeListener::QueueNotEmpty
        //
        // Purpose: Signals the client when the
        //          SynchronizedMessageQueue has on or more items
        //          in it.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public static ManualResetEvent QueueNotEmpty
        {
            get
            {
                return m_queueNotEmptyEvent;
            }
        }

        // ********************************************************
        // Name: AgtTracePipeListener::QueueReady
        //
        // Purpose: Signals the Reader that the client is ready
        //          for more messages.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public static ManualResetEvent QueueReady
        {
            get
            {
                return m_queueReady;
            }
        }


        // ********************************************************
        // Name: AgtTracePipeListener::Monitoring
        //
        // Purpose: This is a public property that allows users to stop/start
        // Pipe Monitoring.
        //
        // Input Parameters: none
        // Output Parameters: None
        // ********************************************************
        public static bool Monitoring
        {
            get
            {
                return (m_monitoring);
            }
            set
            {
                m_monitoring = value;
            }
        }
        #endregion
        #region Public Methods

        // ********************************************************
        // Name: AgtTracePipeListener::StopListening
        //
        // Purpose: Stop listening as agtTracePipe events arrive. Does
        //          not clear the queue.  Use FlushQueue.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public Boolean StopListening
        {
            get
            {
                return m_stopListening;
            }
            set
            {
                m_stopListening = value;
            }
        }

        // ********************************************************
        // Name: AgtTracePipeListener::FlushQueue
        //
        // Purpose: Clears the queue when listening has been stopped.
        //          Returns true if the queue was cleared.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public Boolean FlushQueue()
        {
            Boolean returnValue = false;

            // Clears only while listening is stopped; otherwise it leaves the queue as it is and
            // returns false.
            if (m_stopListening)
            {
                m_synchronizedMessageQueue.Clear();
                GC.Collect();
                returnValue = true;
            }

            return returnValue;
        }

        // ********************************************************
        // Name: AgtTracePipeListener::ThreadExit
        //
        // Purpose: Sends Abort to agtTraceHelper in preparation for
        //          dispose. Once set to true it can't be reversed.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public Boolean ThreadExit
        {
            get
            {
                return m_threadExit;
            }
            set
            {
                m_threadExit = value;

                //Shutdown the READ Thread...
                if (m_threadExit)
                {
                    // Unblocks the reader's ReadBlock, which then returns a non-NoError status, so
                    // the read thread ends.
                    AgtTraceHelper.TraceAbort();
                }
            }
        }

        // ********************************************************
        // Name: AgtTracePipeListener::StartPipeListening
        //
        // Purpose: Start a new thread that listens to the agtTracePipe.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        public void StartPipeListening()
        {
            // Flush the queue.
            m_synchronizedMessageQueue.Clear();

            //Conservative thread use.  One read thread per DLL is sufficient.
            if (!m_readThreadActive)
            {
                m_readThreadActive = true;
                Thread newThread = new Thread(new ThreadStart(ReadThreadEntry));
                // A background thread does not keep the process alive if the reader is still
                // blocked in native code at exit.
                newThread.IsBackground = true;
                m_threadList.Add(newThread);
                newThread.Start();
            }
        }

        // ********************************************************
        // Name: AgtTracePipeListener::ReadThreadEntry
        //
        // Purpose: Thread body that reads the agtTracePipe and
        //          queues the messages for IOM.
        //
        // Input Parameters: None
        // Output Parameters: None
        // ********************************************************
        private void ReadThreadEntry()
        {
            String readBuffer = String.Empty;
            AgtTraceHelper.Status status = AgtTraceHelper.Status.NoError;

            while (true)
            {
                //Blocks... Hangs around until something comes down the pipe.
                status = AgtTraceHelper.ReadBlock(out readBuffer, AgtTraceHelper.INFINITE_TIMEOUT);
                if (status != AgtTraceHelper.Status.NoError)
                {
                    // Any non-NoError status, including Aborted after TraceAbort, ends the thread,
                    // and nothing restarts it.
                    break;  //exit the thread upon receiving a non-recoverable error.
                }
                // While listening is stopped, what is read is dropped, not queued.
                if (m_stopListening)
                {
                    continue;
                }
                //The messages are accumulating in the queue, let IOM
                //know something is in the Queue.
                int maxQueueSize = 40000;
                if (m_synchronizedMessageQueue.Count < maxQueueSize)
                {
                    m_synchronizedMessageQueue.Enqueue(readBuffer);
                    // Checks the handle so that Set is not called on an event whose handle is
                    // invalid.
                    if (!m_queueNotEmptyEvent.SafeWaitHandle.IsInvalid)
                    {
                        m_queueNotEmptyEvent.Set();
                    }
                }
                else //The Queue is Full.  Wait for the client...
                {
                    // If Monitoring is false, this loop never runs and the waiting batch is
                    // dropped.
                    try
                    {
                        Boolean processedMessage = false;
                        //Wait for the Event to be signalled:
                        lock (m_queueReady)
                        {
                            //The queue is full.  Wait for IOM to request more.
                            while (!processedMessage && Monitoring)
                            {
                                // Waits in 200 ms steps so that a change to Monitoring is seen
                                // within about 200 ms.
                                if (m_queueReady.WaitOne(200, true))
                                {
                                    //IOM has Processed the queue and has requested more.
                                    m_synchronizedMessageQueue.Enqueue(readBuffer);
                                    //If the queue is now full, reset the event.
                                    if (m_synchronizedMessageQueue.Count >= maxQueueSize)
                                    {
                                        if (!m_queueReady.SafeWaitHandle.IsInvalid)
                                        {
                                            m_queueReady.Reset();
                                        }
                                    }
                                    //Something's in the queue, alert IOM.
                                    if (!m_queueNotEmptyEvent.SafeWaitHandle.IsInvalid)
                                    {
                                        m_queueNotEmptyEvent.Set();
                                    }
                                    processedMessage = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Catch an Exception here if the Background thread is disposed while waiting for the signal.
                        // Nothing to do in this case but eat it.
                    }
                }
            }// continue looping back to ReadBlock.
        }

        #endregion
    }
}
