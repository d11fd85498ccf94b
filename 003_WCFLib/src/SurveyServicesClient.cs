/*
 * Supplies the client-side objects an application uses to reach the survey service over a duplex
 * HTTP binding. SBaseConnect builds a custom binding, an endpoint address and an InstanceContext
 * wrapped around itself. For each operation it creates a SurveyDataServiceClient inside a using
 * block, so every call gets its own retrying client and factory. SSListener instead keeps one
 * client alive after Open subscribes with a key, and turns service callbacks to OnAnswerAdded into
 * its _answerAdded event. SSSender sends survey forms and simulated responses, stamped with this
 * machine's name and client base address.
 */
using System;
using PServiceLib;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WCFLib
{
    /// <summary>
    /// Reentrant lets the service call back into this object while one of its own outgoing calls is
    /// in progress. With no synchronization context, callbacks run on a WCF thread instead of being
    /// posted to the caller's context.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class SBaseConnect : ISurveyCallback, IDisposable
    {
        /// <summary>
        /// Built once per instance and shared by every SurveyDataServiceClient this object creates.
        /// </summary>
        internal CustomBinding _customBinding;
        internal EndpointAddress _endpoint;
        internal string _endpointAddress;
        /// <summary>
        /// Serves as the composite-duplex callback address and as the endpoint's DNS identity
        /// string, and SSSender sends it as the source address.
        /// </summary>
        internal string _clientBaseAddress;
        internal InstanceContext _context;
        /// <summary>
        /// This machine's name, sent to the service as the source device by ResetServiceData and
        /// SSSender.
        /// </summary>
        internal string _sourceDevice;

        /// <summary>
        /// Uses the same switch as SurveyDataServiceClient.LogException: it writes only when the
        /// debug marker file exists, appending one timestamped line per message.
        /// </summary>
        protected void WriteLog(String message)
        {
            String logFile = @"c:\lannoto\pxformsdebug.txt";
            if (!System.IO.File.Exists(logFile))
                return;

            System.IO.TextWriter log = null;

            log = System.IO.File.AppendText(@"C:\LANNOTO\pxformslog.txt");
            if (log != null)
            {
                log.WriteLine("WCFLib :" + DateTime.Now.ToString() + " " + message);
                log.Close();
            }
        }
        public SBaseConnect(string endpointAddress, string clientBaseAddress)
        {
            _endpointAddress = endpointAddress;
            _clientBaseAddress = clientBaseAddress;

            // Must run after _clientBaseAddress is assigned, because InitCustomBinding reads that
            // field for the composite-duplex element.
            InitCustomBinding(out _customBinding);

            EndpointIdentity identity = EndpointIdentity.CreateDnsIdentity(clientBaseAddress);

            _endpoint = new EndpointAddress(new Uri(_endpointAddress), identity, new AddressHeader[0]);

            // Wrapping this object in the InstanceContext makes it the target of service callbacks
            // for every client built from _context, including SSListener's subscription.
            _context = new InstanceContext(this);

            _sourceDevice = System.Environment.MachineName;
            WriteLog("SBaseConnect: _endpoint :" + _endpoint.ToString() + " _sourceDevice :" + _sourceDevice);
        }

        /// <summary>
        /// Adds the binding elements in the order WCF expects, with the transport last: reliable
        /// session, composite duplex, one-way, binary encoding, then HTTP transport.
        /// </summary>
        public void InitCustomBinding(out CustomBinding customBinding)
        {
            #region Customize Binding

            customBinding = new CustomBinding();

            // The 10-second CloseTimeout is the value SurveyDataServiceClient.CloseChannel passes
            // to each channel's Close. The 12-hour ReceiveTimeout lets a channel wait that long
            // for incoming messages.
            customBinding.CloseTimeout = new System.TimeSpan(0, 0, 10);
            customBinding.OpenTimeout = new System.TimeSpan(0, 0, 10);
            customBinding.ReceiveTimeout = new System.TimeSpan(12, 0, 0);
            customBinding.SendTimeout = new System.TimeSpan(0, 1, 0);
            customBinding.Name = "DuplexBindingConfig";


            ReliableSessionBindingElement Reliable = new ReliableSessionBindingElement();
            // The value is in ticks: 2,000,000 ticks × 100 ns is 0.2 seconds between
            // acknowledgements.
            Reliable.AcknowledgementInterval = new System.TimeSpan(2000000);
            Reliable.FlowControlEnabled = true;
            // Matches the 12-hour ReceiveTimeout, so the reliable session allows the same idle
            // period.
            Reliable.InactivityTimeout = new System.TimeSpan(12, 0, 0);
            Reliable.MaxPendingChannels = 128;
            Reliable.MaxRetryCount = 8;
            Reliable.MaxTransferWindowSize = 128;
            Reliable.Ordered = true;
            customBinding.Elements.Add(Reliable);

            CompositeDuplexBindingElement CompositeDuplex = new CompositeDuplexBindingElement();
            // The service addresses its callbacks to this URI, which is why the client base
            // address is required here.
            CompositeDuplex.ClientBaseAddress = new System.Uri(_clientBaseAddress);
            customBinding.Elements.Add(CompositeDuplex);

            OneWayBindingElement OneWay = new OneWayBindingElement();
            OneWay.MaxAcceptedChannels = 128;
            OneWay.PacketRoutable = false;
            // The pool idle and lease timeouts of 12 h 10 min sit just above the 12-hour session
            // timeouts set above.
            OneWay.ChannelPoolSettings.IdleTimeout = new System.TimeSpan(12, 10, 0);
            OneWay.ChannelPoolSettings.LeaseTimeout = new System.TimeSpan(12, 10, 0);
            OneWay.ChannelPoolSettings.MaxOutboundChannelsPerEndpoint = 50;
            customBinding.Elements.Add(OneWay);

            BinaryMessageEncodingBindingElement EncodingBinding = new BinaryMessageEncodingBindingElement();
            EncodingBinding.MaxReadPoolSize = 64;
            EncodingBinding.MaxWritePoolSize = 16;
            EncodingBinding.MaxSessionSize = 2048;
            EncodingBinding.MessageVersion = System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10;
            // Setting every reader quota to int.MaxValue removes the default size limits, so long
            // survey XML strings are not rejected while being decoded.
            EncodingBinding.ReaderQuotas.MaxDepth = int.MaxValue;
            EncodingBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            EncodingBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            EncodingBinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            EncodingBinding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            customBinding.Elements.Add(EncodingBinding);

            HttpTransportBindingElement HttpTransport = new HttpTransportBindingElement();
            HttpTransport.ManualAddressing = false;
            HttpTransport.MaxBufferPoolSize = int.MaxValue;
            // With buffered transfer, WCF requires MaxBufferSize to equal MaxReceivedMessageSize,
            // which is why both are set to int.MaxValue.
            HttpTransport.MaxReceivedMessageSize = int.MaxValue;
            HttpTransport.AllowCookies = false;
            HttpTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
            HttpTransport.BypassProxyOnLocal = false;
            HttpTransport.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
            HttpTransport.KeepAliveEnabled = true;
            HttpTransport.MaxBufferSize = int.MaxValue;
            HttpTransport.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
            HttpTransport.Realm = "";
            HttpTransport.TransferMode = TransferMode.Buffered;
            HttpTransport.UnsafeConnectionNtlmAuthentication = false;
            HttpTransport.UseDefaultWebProxy = true;
            customBinding.Elements.Add(HttpTransport);



            #endregion
        }
        /// <summary>
        /// Does nothing in the base class; SSListener overrides it to subscribe.
        /// </summary>
        public virtual void Open(String key)
        {

        }
        /// <summary>
        /// Entry point for service callbacks. The base class answers false; SSListener raises its
        /// event instead.
        /// </summary>
        public virtual bool OnAnswerAdded(string devName, string answerXml, String surveyID)
        {
            return false;
        }

        /// <summary>
        /// Nothing to release here, because each operation disposes its own client.
        /// </summary>
        public virtual void Dispose()
        {

        }

        /// <summary>
        /// Each wrapper below creates a client, runs one operation with its retry loop, and
        /// disposes the client and its factory when the using block ends, whether the call returned
        /// or threw. key is passed through by reference, so the caller sees the value the service
        /// set.
        /// </summary>
        public string GetSurveyForm(string deviceName, ref string key)
        {
            string result = "";
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {

                    result = client.GetSurveyForm(deviceName, ref key);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return result;
        }

        public bool HasSurveyForm(string deviceName)
        {
            bool retVal = false;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.HasSurveyForm(deviceName);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true or throws. On failure, the inner client has already asked the service to
        /// remove the device's survey data.
        /// </summary>
        public bool SubmitSurveyAnswers(string deviceName, string answersXml, string key)
        {
            bool retVal = false;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.SubmitSurveyAnswers(deviceName, answersXml, key);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Takes no device argument; it always resets data under this machine's name.
        /// </summary>
        public bool ResetServiceData()
        {
            bool retVal = false;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.ResetServiceData(_sourceDevice);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }
        /// <summary>
        /// ToArray runs after the using block, so the client is already disposed by then. list is
        /// always assigned at that point, because a failed call rethrows.
        /// </summary>
        public SurveyData[] GetSurveyData()
        {
            System.Collections.Generic.List<SurveyData> list;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    list = client.GetSurveyDataList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return list.ToArray();
        }

        public string GetDevices()
        {
            string retVal = null;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.GetDevices();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }

        public void RemoveDeviceFromList(string mac)
        {

            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    client.RemoveDeviceFromList(mac);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }



        public string RegisterDevice(string deviceName)
        {
            string retVal = "";
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.RegisterDevice(deviceName);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the service's answer unchanged; false is a normal result here.
        /// </summary>
        public bool IsFormOverwritten(string deviceName, string key)
        {
            bool retVal = false;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.IsFormOverwritten(deviceName, key);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true or throws, because the inner client treats a false answer as a failure.
        /// </summary>
        public bool ResetOverwrittenFlag(string deviceName)
        {
            bool retVal = false;
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
            {
                try
                {
                    retVal = client.ResetOverwrittenFlag(deviceName);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return retVal;
        }
    }

    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class SSListener : SBaseConnect
    {
        /// <summary>
        /// Handlers return bool. With several handlers attached, only the last one's return value
        /// reaches OnAnswerAdded.
        /// </summary>
        public event AnswerAddedEventHandler _answerAdded;
        /// <summary>
        /// Kept across Open calls, unlike the per-call clients of SBaseConnect, so that the channel
        /// Subscribe leaves open stays referenced.
        /// </summary>
        SurveyDataServiceClient _client;
        public SSListener(string endpointAddress, string clientBaseAddress)
            : base(endpointAddress, clientBaseAddress)
        {

        }

        public override void Open(String key)
        {

            base.Open(key);
            try
            {
                // Reuses the client of an earlier Open that succeeded. Subscribe aborts the earlier
                // channel and subscribes with the new key.
                if (_client == null)
                    _client = new SurveyDataServiceClient(_context, _customBinding, _endpoint);
                WriteLog("SSListener : Open " + key);
                // Subscribe either returns true or throws, so its result is not needed here.
                _client.Subscribe(key);
            }
            catch (Exception ex)
            {
                WriteLog("EXCEPTION: SSListener : Open " + ex.Message);
                // The client that failed is dropped, so that the next Open starts on a new one.
                if (_client != null)
                    _client.Dispose();
                _client = null;

                throw ex;
            }
        }

        /// <summary>
        /// Called by the service through the callback contract, and the handler's result is
        /// returned to it. With no handler attached, it answers false and only the first log line
        /// is written.
        /// </summary>
        public override bool OnAnswerAdded(string devName, string answerXml, String surveyID)
        {
            bool retval = false;
            WriteLog("BEFORE OnAnswerAdded : " + devName + " " + surveyID);
            if (_answerAdded != null)
            {
                AnswerEventArgs args = new AnswerEventArgs();
                args.DevName = devName;
                args.AnswerXml = answerXml;
                args.SurveyID = surveyID;
                retval = _answerAdded(this, args);
                WriteLog("AFTER OnAnswerAdded : " + devName + " " + surveyID);
            }

            return retval;
        }



        /// <summary>
        /// base.Dispose does nothing. Disposing _client closes or aborts its factory.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }
    }

    /// <summary>
    /// Carries the same callback behavior as SBaseConnect but adds no callback handling of its own.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class SSSender : SBaseConnect
    {
        public SSSender(string endpointAddress, string clientBaseAddress)
            : base(endpointAddress, clientBaseAddress)
        {
        }
        /// <summary>
        /// Sends the form with this machine's name as the source device and the client base address
        /// as the source address. The SurveyData the service returns is discarded.
        /// </summary>
        public void SendSurveyForm(string devName, string formXml, string surveyID, string key)
        {
            try
            {
                using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
                    client.SubmitSurveyForm(devName, formXml, surveyID, _sourceDevice, _clientBaseAddress, key);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true or throws, because SurveyDataServiceClient.SimulateResponse retries a false
        /// answer and then throws.
        /// </summary>
        public bool SimulateResponse(string key)
        {
            bool success = false;
            try
            {
                using (SurveyDataServiceClient client = new SurveyDataServiceClient(_context, _customBinding, _endpoint))
                {
                    WriteLog("SSSender : SimulateResponse " + key);
                    success = client.SimulateResponse(key);
                }
            }
            catch (Exception ex)
            {
                WriteLog("EXCEPTION: SSSender : SimulateResponse " + ex.Message);
                throw ex;
            }
            return success;
        }
    }

    /// <summary>
    /// Carries one answer callback's device name, answer XML and survey ID to _answerAdded
    /// handlers.
    /// </summary>
    public class AnswerEventArgs : EventArgs
    {
        private String devName;

        private String answerXml;
        private String surveyID;

        public String SurveyID
        {
            get { return surveyID; }
            set { surveyID = value; }
        }

        public String DevName
        {
            get { return devName; }
            set { devName = value; }
        }

        public String AnswerXml
        {
            get { return answerXml; }
            set { answerXml = value; }
        }
    }

    /// <summary>
    /// The handler's result becomes the value OnAnswerAdded returns to the service.
    /// </summary>
    public delegate bool AnswerAddedEventHandler(object sender, AnswerEventArgs e);
}
