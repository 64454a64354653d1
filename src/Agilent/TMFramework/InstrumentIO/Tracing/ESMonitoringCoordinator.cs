/*
 * Runs the trace-monitoring lifecycle on a foreground coordinator thread. That thread waits on
 * start, stop, app-exit and error events and drives an IOM_EventProcessor and an
 * AgtTracePipeListener, each on its own background thread. Callers only set events, through
 * StartMonitoring, StopMonitoring and AppExiting. The coordinator thread then sets the
 * AgtTraceHelper switches, the worker flags, and the UI and close-ready events. Queued messages
 * reach eventSink_MessageArrived on the processing thread, where they are unpacked, filtered by
 * each source's Monitor setting and raised as MessageReceived. Without the rows that
 * AddMessageSourcesToSettings creates, SetMonitoringOptions changes no layer switch and the sink
 * drops every message.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading;
    using System.Windows.Forms;

	internal delegate void MessageReceivedEventHandler(object source, MessageReceivedEventArgs args);

	internal delegate void NotConnectedEventHandler(object source);
	

    /// <summary>
    /// Handles incoming event messages and coordinates their monitoring
    /// </summary>
    internal class ESMonitoringCoordinator
    {
        /// <summary>
        /// These three events are manual-reset, so each stays signalled until the coordinator
        /// thread resets it after handling; without those resets WaitAny would return the same
        /// index again at once.
        /// </summary>
        private ManualResetEvent _stopEvent;
        private ManualResetEvent _startEvent;
        private ManualResetEvent _appExitEvent;
        /// <summary>
        /// Set only at the end of the exit or error path, after both worker threads have been
        /// joined or aborted.
        /// </summary>
        private ManualResetEvent _appCloseReady;
        /// <summary>
        /// Set once tracing has started and reset on stop, exit or error, so whoever holds
        /// UIResetEvent can tell whether monitoring is live.
        /// </summary>
        private ManualResetEvent _uiEvent;

        private IOMonitorSettings _settings;

        private Thread _esMonitoringCoordinatorThread;
        private Thread _eventProcessingThread;
        private Thread _esPipeListeningThread;

        private IOM_EventProcessor _eventProcessor;
        private AgtTracePipeListener _pipeListener;

        /// <summary>
        /// When true, a stop flushes the pipe queue and tells the processor to stop. When false,
        /// neither happens, so the processor's drain loop keeps running after a stop.
        /// </summary>
        private bool _flushWhenStopped = true;

        private VisaSiclUnpacker _unpacker;
        /// <summary>
        /// Supplies the layers that AddMessageSourcesToSettings turns into settings rows; it holds
        /// the single VisaSiclUnpacker, which eventSink_MessageArrived also uses directly to unpack
        /// each message.
        /// </summary>
        private UnpackerCollection _unpackers = new UnpackerCollection();
        private SortedDictionary<string, SupportedLayer> _supportedLayers = new SortedDictionary<string, SupportedLayer>();
        private static DateTime _lastStartTime = System.DateTime.Now;
        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Creates every event unsignalled and initializes AgtTraceHelper, which the finalizer
        /// uninitializes. No thread runs until StartESMonitoringCoordinatorThread is called.
        /// </summary>
        internal ESMonitoringCoordinator(IOMonitorSettings settings)
        {
    			_esMonitoringCoordinatorThread = null;
  
            _stopEvent = new ManualResetEvent(false);
            _startEvent = new ManualResetEvent(false);
            _appExitEvent = new ManualResetEvent(false);
            _appCloseReady = new ManualResetEvent(false);	
            _uiEvent = new ManualResetEvent(false);
            
            _settings = settings;
            
            AgtTraceHelper.agtTraceInitialize();

            _eventProcessor = new IOM_EventProcessor();
            _pipeListener = new AgtTracePipeListener();
            
            _esPipeListeningThread = null;
            _eventProcessingThread = null;
            
            _unpacker = new VisaSiclUnpacker();
            
            if(_unpacker != null)
                _unpackers.Add(_unpacker);
        }

        /// <summary>
        /// Pairs with agtTraceInitialize in the constructor and runs on the finalizer thread when
        /// the object is collected.
        /// </summary>
        ~ESMonitoringCoordinator()
        {
            AgtTraceHelper.agtTraceUninitialize();
        }
        
        public bool FlushWhenStopped
        {
            get
            {
                return this._flushWhenStopped;
            }
            set
            {
                this._flushWhenStopped = value;
            }
        }

        internal ManualResetEvent UIResetEvent
        {
          get
          {
            return _uiEvent;
          }
        }
        
        internal ManualResetEvent AppCloseReady
        {
          get
          {
            return _appCloseReady;
          }
        }

		/// <summary>
		/// For each layer reported by the unpacker collection, adds a source row if none exists
		/// yet. Rows that are already present are left untouched, so stored user choices survive
		/// repeated calls.
		/// </summary>
		internal void AddMessageSourcesToSettings()
		{
            SortedDictionary<string, SupportedLayer> supportedLayers = this._unpackers.SupportedLayers;

            foreach( KeyValuePair<string, SupportedLayer> layer in supportedLayers)
            {
            	bool monitorEnabled;
            	
                // Only the layer keyed "Agilent VISA" starts with monitoring on; all four flags of
                // a new row take this one value, and CrashFilter always starts false.
                monitorEnabled = (layer.Key == "Agilent VISA");

                OptionSources.SourcesRow aRow = this._settings.Sources.Sources.FindBySource(layer.Key);
                if( aRow == null)
                {
                    this._settings.Sources.Sources.AddSourcesRow(
                        layer.Key,	//Source
                        layer.Value.DisplayName,		//DisplayName
                        monitorEnabled,
                        monitorEnabled,
                        monitorEnabled,
                        monitorEnabled,
                        false		//CrashFilter	
                        );
                }
			}
		}

        /// <summary>
        /// Copies the buffer size and each source row's Monitor flag into the static AgtTraceHelper
        /// switches. Rows are matched by lower-cased display name: a row shown as "SICL Detail"
        /// becomes "sicl detail" and drives SiclDetailEnabled. Rows with any other name are ignored
        /// and leave every switch as it was.
        /// </summary>
        internal void SetMonitoringOptions()
        {
        		AgtTraceHelper.ParamBufferSize = (uint)this._settings.ParameterBufferSize;
        		
            ////////////////////////////////////////////////
            // Set sources which are enabled by user.
            ////////////////////////////////////////////////
            DataRowCollection allSources = this._settings.Sources.Sources.Rows;
            foreach (DataRow aRow in allSources)
            {
                if (aRow is OptionSources.SourcesRow)
                {
                    OptionSources.SourcesRow sourceRow = (OptionSources.SourcesRow)aRow;
                    bool enabled = sourceRow.Monitor;
                    string displayName = sourceRow.DisplayName.ToLower();

                    switch (displayName)
                    {
                        case "driver, ivi-com":
                            AgtTraceHelper.IviComDriverEnabled = enabled;
                            break;
                            
                        case "visa-com":
                            AgtTraceHelper.VisaComEnabled = enabled;
                            break;

                        case "agilent visa":
                            AgtTraceHelper.VisaEnabled = enabled;
                            break;
                            
                        case "sicl":
                          AgtTraceHelper.SiclEnabled = enabled;
                            break;
                            
                        case "sicl detail":
                            AgtTraceHelper.SiclDetailEnabled = enabled;
                            break;

                        default:                           
                            break;
                    }
                }
            }
        }       
        
        /// <summary>
        /// The thread is foreground, so it keeps the process alive until its loop ends on app exit
        /// or error.
        /// </summary>
        internal void StartESMonitoringCoordinatorThread()
        {
            _esMonitoringCoordinatorThread = new Thread(new ThreadStart(this.ESMonitoringCoordinatorThreadMain));
            _esMonitoringCoordinatorThread.IsBackground = false;
            _esMonitoringCoordinatorThread.Start();
        }

        internal Thread ESMonitoringCoordinatorThread
        {
            get { return this._esMonitoringCoordinatorThread; }
        }

        /// <summary>
        /// Only signals the event; the work happens on the coordinator thread. If the thread has
        /// not started yet, the event simply stays set and is handled once the loop begins.
        /// </summary>
        internal void StartMonitoring()
        {
        		if (!this._startEvent.SafeWaitHandle.IsInvalid)
        		{
            		this._startEvent.Set();
		        }
        }

        internal void StopMonitoring()
        {
          if (!this._stopEvent.SafeWaitHandle.IsInvalid)
          {
            this._stopEvent.Set();
          }
        }

        internal void AppExiting()
        {
          if (!this._appExitEvent.SafeWaitHandle.IsInvalid)
          {
            this._appExitEvent.Set();
          }
        }

        /// <summary>
        /// Loops until an app-exit or error event, handling one event per pass. Any exception
        /// inside a pass is swallowed and the loop waits again.
        /// </summary>
        internal void ESMonitoringCoordinatorThreadMain()
        {
            bool exitLoop = false;
            EventType eventType;
            // The array order must match EventType, because the index WaitAny returns is cast
            // straight to the enum. When several handles are set, the lowest index wins, so a
            // pending start is handled before a pending stop.
            ManualResetEvent[] monitorHandles = new ManualResetEvent[] {  this._startEvent,
                                                                          this._stopEvent,
                                                                          this._appExitEvent,
                                                                          IOMonitorExceptionHandler.ErrorOccurred};
            while (!exitLoop)
            {           
                try
                {
                    // On timeout WaitAny returns WaitHandle.WaitTimeout, which matches no case, so
                    // the loop just waits again.
                    eventType = (EventType)WaitHandle.WaitAny(monitorHandles, Int32.MaxValue, false);
                   
                    switch (eventType)
                    {
                            case EventType.StartEvent:
                                // The stop and exit flags are cleared before StartTracing signals
                                // the processor. Otherwise its drain loop would end at once on a
                                // stop or exit left over from an earlier run.
                                this._eventProcessor.ThreadExit = false;
                                this._eventProcessor.StopTracing = false;
                                this._eventProcessor.StartTracing();
                                this._pipeListener.StopListening = false;
                                this._pipeListener.ThreadExit = false;
                                AgtTracePipeListener.Monitoring = true;

                                // Worker threads are created once and reused on later starts; they
                                // survive a stop and are only joined on exit or error.
                                if (_eventProcessingThread == null)
                                {
                                    _eventProcessingThread = new Thread(new ThreadStart(this.EventSinkThread));
                                    _eventProcessingThread.IsBackground = true;
                                    _eventProcessingThread.Start();
                                }

                                if (_esPipeListeningThread == null)
                                {
                                    _esPipeListeningThread = new Thread(new ThreadStart(this.PipeListeningThread));
                                    _esPipeListeningThread.IsBackground = true;
                                    _esPipeListeningThread.Start();
                                }
                                // The layer switches are applied before GlobalEnabled turns
                                // tracing on, so only the chosen sources are live when logging
                                // begins.
                                this.SetMonitoringOptions();

                                //Start tracing
                                AgtTraceHelper.LogToIoMonitor = true;   
                                AgtTraceHelper.GlobalEnabled  = true;
                                
			            		if (!this._startEvent.SafeWaitHandle.IsInvalid)
			            		{
                                	// Reset so the next WaitAny blocks instead of handling the
                                	// same start again.
                                	this._startEvent.Reset();
			            		}
			            		
			            		if (!this._uiEvent.SafeWaitHandle.IsInvalid)
	                        	{
									this._uiEvent.Set();
			            		}	
                                break;

                            // Stop, exit and error all turn tracing off. Only StopEvent then deals
                            // with the listener and the queue, and only exit or error tear the
                            // threads down.
                            case EventType.StopEvent:
                            case EventType.AppExitEvent:
                            case EventType.ErrorEvent:
                                //Stop tracing
                                AgtTraceHelper.GlobalEnabled = false;                                
                                AgtTraceHelper.LogToIoMonitor = false;
                                AgtTracePipeListener.Monitoring = false;
                                
		     	                if (eventType == EventType.StopEvent)
		                		{
                                this._pipeListener.StopListening = true;    
   					                // With flushing on, the queue is flushed and the processor is
   					                // stopped. With it off, the processor stays in its drain loop,
   					                // and a later start only sets its start event again.
   					                if (this.FlushWhenStopped)
   	                        {
		                         		this._pipeListener.FlushQueue();
		     						        this._eventProcessor.StopTracing = true;
		     						    }
		     						    
			            		    if (!this._stopEvent.SafeWaitHandle.IsInvalid)
			            		    {
				                    	this._stopEvent.Reset();
                                }
								    }
								    
                                if (!this._uiEvent.SafeWaitHandle.IsInvalid)
				            		    {
                            this._uiEvent.Reset();
		            		    }
                                
                                if ((eventType == EventType.AppExitEvent) 
                                    || (eventType == EventType.ErrorEvent))
                                {
                                    // Sets each worker's exit flag and event so that both leave
                                    // their loops.
                                    this._eventProcessor.ThreadExit = true;
                                    this._pipeListener.ThreadExit = true;
				            						if (!this._appExitEvent.SafeWaitHandle.IsInvalid)
				            						{
                                		this._appExitEvent.Reset();
				            						}
                                	exitLoop = true;
                                	try
                                	{
                                    	if (_esPipeListeningThread != null && _esPipeListeningThread.IsAlive)
                                    	{
                                        	// Waits up to one second, then aborts the thread if it
                                        	// is still alive. Exceptions are swallowed so the
                                        	// processing thread below is still handled.
                                        	_esPipeListeningThread.Join(1000);
                                        	if (_esPipeListeningThread.IsAlive)
                                        	{
                                            	_esPipeListeningThread.Abort();
                                        	}
                                        	_esPipeListeningThread = null;
                                    	}
                                	}
                                	catch (Exception)
                                	{
                                	}

                                	try
                                	{
                                    	if (_eventProcessingThread != null && _eventProcessingThread.IsAlive)
                                    	{
                                        	_eventProcessingThread.Join(1000);
                                        	if (_eventProcessingThread.IsAlive)
                                        	{
                                            	_eventProcessingThread.Abort();
                                        	}
                                        	_eventProcessingThread = null;
                                    	}
                                	}
                                	catch (Exception)
                                	{
                                  }
                                
				            					// Set last, after both workers have been joined or
				            					// aborted, so a waiter on AppCloseReady knows
				            					// teardown has finished.
				            					if (!this._appCloseReady.SafeWaitHandle.IsInvalid)
				            					{
			                                this._appCloseReady.Set();
				            					}                      
                              }
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached only after exit or error has ended the loop.
            Application.ExitThread();
        }


        /// <summary>
        /// Runs on the event processing thread, because EventSinkThread subscribes it there, so
        /// MessageReceived handlers run on that thread. A message is dropped if it unpacks to null,
        /// if its source has no settings row, or if that row has Monitor off.
        /// </summary>
        internal void eventSink_MessageArrived(object source, string esEvent)
        {
            IMessage message = this._unpacker.UnpackEventData(esEvent);

            if ( message == null ) return;

            // ignore messages when its source is disabled.
            OptionSources.SourcesRow row = this._settings.Sources.Sources.FindBySource(message.MessageSource);
            if (row == null || !row.Monitor) return;

            MessageReceivedEventArgs args = new MessageReceivedEventArgs( message.MessageSource, message.Type, message);
            MessageReceived(this, args);
        }

		internal void PipeListeningThread()
		{
			this._pipeListener.StartPipeListening();        
		}

		/// <summary>
		/// Subscribes before entering EventProcessing, which blocks until ThreadExit, so the
		/// handler is in place before any message is dispatched.
		/// </summary>
		internal void EventSinkThread()
		{
			this._eventProcessor.MessageArrived += new MessageArrivedEventHandler(this.eventSink_MessageArrived);
		    this._eventProcessor.EventProcessing();
		}

		/// <summary>
		/// Values 0 to 3 are the indexes into monitorHandles in ESMonitoringCoordinatorThreadMain
		/// and must stay in that order.
		/// </summary>
		private enum EventType
		{
			StartEvent,
			StopEvent,
			AppExitEvent,
			ErrorEvent
		}
    }
}
