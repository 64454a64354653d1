/*
 * Takes trace messages queued by AgtTracePipeListener on a worker thread and passes them on
 * through MessageArrived. EventProcessing blocks on three manual-reset events, which StartTracing
 * and the StopTracing and ThreadExit setters signal from the coordinator thread. The matching bool
 * fields are what end the inner drain loop. While started, the loop waits on QueueNotEmpty,
 * dequeues one message at a time and raises MessageArrived for each one DoCmdsFilter accepts.
 * Callers must clear StopTracing and ThreadExit before StartTracing, or the drain loop exits at
 * once.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.Xml;
    using System.Threading;
	

    internal delegate void MessageArrivedEventHandler(object source, string esEvent);

    internal class IOM_EventProcessor
    {
        /// <summary>
        /// Command codes that DoCmdsFilter lets through for tulip_docmd messages. Any other code
        /// causes the message to be dropped, so a member added here also needs a matching case in
        /// that switch.
        /// </summary>
        public enum DefaultDoCmd
		{
			CLEAR = 0, TRIGGER = 1, XTRIG = 2, READSTB = 3, LOCAL = 10, REMOTE = 11, SETSTB = 14, PEEK = 21, POKE = 22,
			VXI_WAIT_NORMOP = 0x10000, VXI_TRIGON = 0x10001, VXI_TRIGOFF = 0x10002, VXI_BUSSTATUS = 0x10003, VXI_SERVANTS = 0x10004, VXI_WS = 0x10005,
			VXI_TRIGROUTE = 0x1000A, VXI_GETTRIGROUTE = 0x1000B,
			GPIB_SENDCMD = 0x20000, GPIB_BUSSTATUS = 0x20001, GPIB_ATNCTL = 0x20002, GPIB_RENCTL = 0x20003, GPIB_PASSCTL = 0x20004,
			GPIB_PPOLL = 0x20005, GPIB_PPOLLCONFIG = 0x20006, GPIB_LLO = 0x20008, GPIB_BUSADDR = 0x2000A, GPIB_PPOLLRESP = 0x2000B,
			GPIB_GETT1DELAY = 0x2000C, GPIB_SETT1DELAY = 0x2000D, GPIB_PULSEIFC = 0x2000F, GPIB_VXI112IFC = 0x20010,
			SERIAL_CONTROL = 0x40000, SERIAL_STATUS = 0x40001, SERIAL_MCLCTRL = 0x40002, SERIAL_MCLSTAT = 0x40004, SERIAL_BREAK = 0x40008
		};

		public event MessageArrivedEventHandler MessageArrived;

        /// <summary>
        /// Holds the current message between dequeue and dispatch; it is cleared after each one.
        /// </summary>
        private string m_msg;
        /// <summary>
        /// These flags are what the drain loop checks; the events below only wake the outer
        /// WaitAny.
        /// </summary>
        private bool m_stopTracing;
        private bool m_exitThread;

        private ManualResetEvent m_start;
        private ManualResetEvent m_stop;
        private ManualResetEvent m_exit;

        /// <summary>
        /// The order sets the case numbers in EventProcessing: 0 is start, 1 is stop, 2 is exit.
        /// </summary>
        private WaitHandle[] m_waitHandles;

        public IOM_EventProcessor()
        {
            this.m_msg = String.Empty;
            this.m_stopTracing = false;
            this.m_exitThread = false;

            this.m_start = new ManualResetEvent(false);
            this.m_stop = new ManualResetEvent(false);
            this.m_exit = new ManualResetEvent(false);

            m_waitHandles = new WaitHandle[] { m_start, m_stop, m_exit };
        }

        /// <summary>
        /// The flag is written before the event, and the drain loop reads only the flag, so it
        /// notices within one 5-second wait at most. Setting false resets m_stop so no stale stop
        /// lingers into the next start.
        /// </summary>
        public bool StopTracing
        {
            set
            {
            		m_stopTracing = value;
            		if (!this.m_stop.SafeWaitHandle.IsInvalid)
            		{
				            if (m_stopTracing == true)
				            {
				                m_stop.Set();
				            }
				            else
				            {
				                m_stop.Reset();
				            }            			
            		}    
            }

            get { return this.m_stopTracing; }
        }

        /// <summary>
        /// Works like StopTracing, but case 2 ends EventProcessing for good.
        /// </summary>
        public bool ThreadExit
        {
            set
            {	
            		m_exitThread = value;
            		if (!this.m_exit.SafeWaitHandle.IsInvalid)
            		{
				            if (this.m_exitThread == true)
				            {
				                m_exit.Set();
				            }
				            else
				            {
				                m_exit.Reset();
				            }    
            		}        	
            }

            get { return this.m_exitThread; }
        }

        public void StartTracing()
        {
        		if (!this.m_start.SafeWaitHandle.IsInvalid)
        		{
        			m_start.Set();	
        		}
        }

        /// <summary>
        /// Runs on the coordinator's event processing thread until ThreadExit is set. It returns to
        /// the outer wait after each stop, so a later StartTracing can resume draining.
        /// </summary>
        public void EventProcessing()
        {
            int handleIndex;
            bool exitLoop = false;

            while (!exitLoop)
            {
                try
                {
                    // With no timeout, this blocks until an event is set. The lowest set index
                    // wins, so a pending start is handled before a stop that is also set.
                    handleIndex = WaitHandle.WaitAny(this.m_waitHandles);

                    switch (handleIndex)
                    {
                        case 0:    
                            // StartTracing
                            if (! this.m_start.SafeWaitHandle.IsInvalid)
                            {               
                            	// Reset at once so the next outer wait does not re-enter the drain
                            	// loop unless StartTracing is called again.
                            	m_start.Reset();
                            }
                            
                            // Runs until either flag is set from the coordinator thread; the loop
                            // reads both flags without locking.
                            while (!m_exitThread && !m_stopTracing)
                            {
                                // Any failure while handling one message is swallowed, including
                                // DoCmdsFilter parse errors and exceptions from handlers, and the
                                // loop goes on with the next message.
                                try
                                {
                                    // The 5-second timeout bounds how long a flag change goes
                                    // unseen when no messages arrive. On timeout the code below
                                    // still checks the queue.
                                    AgtTracePipeListener.QueueNotEmpty.WaitOne(5000, true);

                                    // QueueNotEmpty is reset only once the queue is drained, so
                                    // remaining items are taken without waiting on the 5 second
                                    // timeout. It is reset before a message is taken, so neither a
                                    // message that throws nor a cleared queue leaves it set.
                                    if (AgtTracePipeListener.SynchronizedMessageQueue.Count == 0)
                                    if (! AgtTracePipeListener.QueueNotEmpty.SafeWaitHandle.IsInvalid)
                                    {
                                    	AgtTracePipeListener.QueueNotEmpty.Reset();
                                    	// A message queued between the check and the reset
                                    	// signals again.
                                    	if (AgtTracePipeListener.SynchronizedMessageQueue.Count > 0)
                                    	{
                                    		AgtTracePipeListener.QueueNotEmpty.Set();
                                    	}
                                    }

                                    if (AgtTracePipeListener.SynchronizedMessageQueue.Count > 0)
                                    {
                                        this.m_msg = (string)AgtTracePipeListener.SynchronizedMessageQueue.Dequeue();
                                    		if (!AgtTracePipeListener.QueueReady.SafeWaitHandle.IsInvalid)
                                    		{
											AgtTracePipeListener.QueueReady.Set();
                                    		}


                                        // With no subscriber, the message is still dequeued and
                                        // then discarded.
                                        if (this.MessageArrived != null)
                                        {
                                        	if ( DoCmdsFilter(this.m_msg) ){
		                                        this.MessageArrived(this, this.m_msg);
                                        	}
                                        }

                                        this.m_msg = string.Empty;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            break;
                            
                        case 1:    // StopTracing
                            // The drain loop has already ended on m_stopTracing, so a stop only
                            // needs its event cleared.
                            if (! this.m_stop.SafeWaitHandle.IsInvalid)
                            {               
                            	m_stop.Reset();
                            }
                            break;

                        case 2:    // ThreadExit
                            if (! this.m_exit.SafeWaitHandle.IsInvalid)
                            {               
                            	m_exit.Reset();
                            }
                            // Ends the outer loop and so returns from EventProcessing, ending the
                            // processing thread.
                            exitLoop = true;
                            break;                        
                    }
                }
                catch
                {
                    // Arrive here because waithandle has exceptions					
                }
            }
        }
        
        /// <summary>
        /// Returns false only for tulip_docmd messages that carry a cmd code outside DefaultDoCmd;
        /// every other message returns true.
        /// </summary>
        private bool DoCmdsFilter(string esEvent)
        {
        		bool retVal = true;
		        			// Parsing happens outside the try, so malformed XML, or a root with no
		        			// children, throws to EventProcessing, whose catch drops the message.
		        			XmlDocument doc = new XmlDocument();
		        			doc.XmlResolver = null;
		            	doc.LoadXml(esEvent);
		            	
		            	XmlNode documentElement = doc.DocumentElement;
		            	XmlNodeList infos = documentElement.LastChild.ChildNodes;
	        	try
	            {
		            	//get trace method name: atrr:methodname
		      			string methodName = documentElement.FirstChild.FirstChild.Attributes.GetNamedItem("MethodName").Value;
		            	// Splitting with a limit of 3 keeps any further colons in the last token.
		            	// "a:b:tulip_docmd" gives tokens a, b and tulip_docmd and is checked.
		            	// "a:b:tulip_docmd:x" has "tulip_docmd:x" as its last token and passes
		            	// unfiltered.
		            	string[] tokens = methodName.Split(new char[] { ':' }, 3);
		            	
		            	if (tokens.Length == 3 && (string.Compare(tokens[2], "tulip_docmd") == 0))//contain 3 tokens and end with "tulip_docmd"
		            	{
		            		if (doc.DocumentElement.LastChild.ChildNodes.Count > 0)//element exist in Info
		            		{
		            			foreach (XmlNode info in infos)
		            			{
		            				XmlAttributeCollection infoElementAttributes = info.Attributes;
		            				// Each Info child is matched on its first attribute after
		            				// lower-casing and trimming, so " CMD " also counts.
		            				string attributeName = infoElementAttributes.Item(0).Value.ToLower();
		            				if (string.Compare(attributeName.Trim(), "cmd") == 0 )//hit cmd element
		            					{
		            						XmlNodeList cmdAttributeNL = info.ChildNodes;
		            						XmlAttributeCollection cmdAttributeCollection = cmdAttributeNL.Item(0).Attributes;
		            						// The first attribute of the cmd element's first child
		            						// holds the numeric code. "131080" is 0x20008,
		            						// GPIB_LLO, and passes; "4" matches no member and
		            						// gives false. A non-numeric value throws and is
		            						// caught, leaving retVal as it was.
		            						DefaultDoCmd doCmd = (DefaultDoCmd)int.Parse(cmdAttributeCollection.Item(0).Value);
		            					
		            						// Every member of DefaultDoCmd is listed here, so
		            						// exactly the named codes pass.
		            						switch (doCmd)
		            						{
		            							case DefaultDoCmd.VXI_WAIT_NORMOP:
		            							case DefaultDoCmd.CLEAR:
		            							case DefaultDoCmd.TRIGGER:
		            							case DefaultDoCmd.XTRIG:
		            							case DefaultDoCmd.VXI_TRIGON:
		            							case DefaultDoCmd.VXI_TRIGOFF:
		            							case DefaultDoCmd.READSTB:
		          		      				case DefaultDoCmd.VXI_BUSSTATUS:
		          		      				case DefaultDoCmd.VXI_SERVANTS:
		          		      				case DefaultDoCmd.LOCAL:
		          		      				case DefaultDoCmd.REMOTE:
		          		      				case DefaultDoCmd.VXI_WS:
		          		      				case DefaultDoCmd.GPIB_LLO:
		          		      				case DefaultDoCmd.GPIB_SENDCMD:
		          		      				case DefaultDoCmd.GPIB_BUSSTATUS:
			          		      			case DefaultDoCmd.GPIB_ATNCTL:
			          		      			case DefaultDoCmd.GPIB_RENCTL:
			          		      			case DefaultDoCmd.GPIB_PASSCTL:
			          		      			case DefaultDoCmd.GPIB_PPOLL:
			          		      			case DefaultDoCmd.GPIB_PPOLLCONFIG:
			          		      			case DefaultDoCmd.GPIB_PPOLLRESP:	
			          		      			case DefaultDoCmd.GPIB_GETT1DELAY:	
			          		      			case DefaultDoCmd.GPIB_SETT1DELAY:
			          		      			case DefaultDoCmd.GPIB_PULSEIFC:
			          		      			case DefaultDoCmd.GPIB_VXI112IFC:
			          		      			case DefaultDoCmd.GPIB_BUSADDR:
			          		      			case DefaultDoCmd.SERIAL_BREAK:
			          		      			case DefaultDoCmd.SERIAL_STATUS:
			          		      			case DefaultDoCmd.SERIAL_CONTROL:
			          		      			case DefaultDoCmd.SETSTB:
			          		      			case DefaultDoCmd.SERIAL_MCLCTRL:
			          		      			case DefaultDoCmd.SERIAL_MCLSTAT:
			          		      			case DefaultDoCmd.VXI_TRIGROUTE:
			          		      			case DefaultDoCmd.VXI_GETTRIGROUTE:
			          		      			case DefaultDoCmd.PEEK:
			          		      			case DefaultDoCmd.POKE:
		      						    	break;

		      								default:
		      								retVal = false;
		      								break;
		            						}
		            					}
		            			}
		            		}
		            	}
	  			}
		        	catch (Exception)
		        	{
		        	}
	        	return retVal;
        }

    }
}
