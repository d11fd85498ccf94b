/*
 * Gives callers a blocking, retrying wrapper over the duplex survey service contract. Either
 * constructor builds one DuplexChannelFactory, from an explicit binding and address or from a
 * named configuration, and factory_Faulted replaces that factory whenever it faults. Every public
 * operation then runs the same loop, up to TriesLeft times: create a channel, call, record any
 * failure, close the channel. All of these loops share the fields _client and _serviceException,
 * so calls made on one instance act on the same channel slot and the same stored error. Six
 * operations treat a false answer from the service as a failure and retry it, and Dispose closes
 * or aborts whichever factory is current.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using PServiceLib;

namespace WCFLib
{

    /// <summary>
    /// Wraps one duplex channel factory and gives each service operation a retry loop. Every attempt
    /// opens a fresh channel into _client, so after any call _client is the channel from that call.
    /// Each is closed once its attempt is over, except Subscribe's, which stays open for callbacks.
    /// </summary>
    public class SurveyDataServiceClient : IDisposable
    {
        /// <summary>
        /// _customBinding and _endpoint are set only by the first constructor. factory_Faulted
        /// tests _customBinding for null to tell which constructor built this client, and so which
        /// way to rebuild the factory.
        /// </summary>
        internal CustomBinding _customBinding;
        internal EndpointAddress _endpoint;
        internal string _configName = "";

        /// <summary>
        /// The same InstanceContext is handed to every factory this client builds, including
        /// replacements, so callbacks on any of its channels reach the same callback object.
        /// </summary>
        internal InstanceContext _context;
        /// <summary>
        /// factory_Faulted can replace this factory at any time. Each operation reads the field
        /// when it creates a channel rather than keeping its own copy.
        /// </summary>
        internal DuplexChannelFactory<ISurveyDataService> _factory;
        /// <summary>
        /// Set at the start of each attempt. If CreateChannel throws, this field still holds the
        /// channel of the previous attempt or call, and CloseChannel in that attempt's finally acts
        /// on that older channel.
        /// </summary>
        internal ISurveyDataService _client;

        /// <summary>
        /// Holds the most recent failure: an exception, or a false answer from the service. It is
        /// never cleared, so a call that makes no attempt rethrows the last one seen.
        /// </summary>
        Exception _serviceException = new Exception("Could not connect to web service!");
        /// <summary>
        /// Read once at the start of each call, so changing it affects only later calls. There is
        /// no range check: 0 or a negative value means the loop never runs.
        /// </summary>
        private int triesLeft = 3;

        /// <summary>
        /// WCF User may set the number of tries to connect to the WCF Service
        /// </summary>
        public int TriesLeft
        {
            get { return triesLeft; }
            set { triesLeft = value; }
        }

        /// <summary>
        /// This is the path SBaseConnect uses, passing its own custom binding and an address that
        /// carries a DNS identity.
        /// </summary>
        public SurveyDataServiceClient(InstanceContext context, CustomBinding customBinding, EndpointAddress endpoint)
        {
            _context = context;
            _customBinding = customBinding;
            _endpoint = endpoint;
            _factory = new DuplexChannelFactory<ISurveyDataService>(_context, _customBinding, _endpoint);
            _factory.Faulted += new EventHandler(factory_Faulted);
        }
        /// <summary>
        /// Builds the factory from a named configuration section. _customBinding and _endpoint stay
        /// null on this path, so factory_Faulted rebuilds from _configName.
        /// </summary>
        public SurveyDataServiceClient(InstanceContext context, string configName)
        {
            _context = context;
            _configName = configName;
            _factory = new DuplexChannelFactory<ISurveyDataService>(_context, _configName);
            _factory.Faulted += new EventHandler(factory_Faulted);
        }

        /// <summary>
        /// Runs when the current factory faults. It aborts the factory, logs the event, and swaps
        /// in a new factory of the same kind, so later attempts in the retry loops create channels
        /// from a working factory. Example: a client built with a config name has _customBinding
        /// null, so the first branch rebuilds from _configName.
        /// </summary>
        private void factory_Faulted(object sender, EventArgs e)
        {
            // Abort is used rather than Close because a faulted communication object cannot be
            // closed gracefully.
            _factory.Abort();
            LogException(new Exception("Factory is in faulted state - new factory object has been recreated"));
            _factory = _customBinding == null
                ? new DuplexChannelFactory<ISurveyDataService>(_context, _configName)
                : new DuplexChannelFactory<ISurveyDataService>(_context, _customBinding, _endpoint);
            // The handler belongs to the old factory object. Without attaching it again, a fault
            // on the new factory would go unhandled and the client would keep creating channels
            // from it.
            _factory.Faulted += new EventHandler(factory_Faulted);
        }

        /// <summary>
        /// Closes the channel of the attempt just made, so that its session ends. The binding's
        /// CloseTimeout is passed on, as Mono's channels do not take it from the binding. A failed
        /// close is not passed on: the attempt's outcome is already known.
        /// </summary>
        private void CloseChannel()
        {
            try
            {
                // _client is null only before this instance's first attempt, because no code path
                // sets it back to null.
                if (_client != null)
                    ((ICommunicationObject)_client).Close(_factory.Endpoint.Binding.CloseTimeout);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the list from the first attempt that does not throw. The empty list created here
        /// is never returned on failure, because failure ends in a throw.
        /// </summary>
        public List<SurveyData> GetSurveyDataList()
        {
            List<SurveyData> result = new List<SurveyData>();

            bool success = false;
            try
            {
                // Uses a local copy so one call's attempts do not change TriesLeft. With the
                // default of 3, a call makes at most 3 attempts, each on a fresh channel.
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        // Because each attempt gets a fresh channel, a channel faulted by an
                        // earlier attempt is never reused.
                        _client = _factory.CreateChannel();
                        result = _client.GetSurveyDataList();
                        // Set only after the call returns. An exception skips this line, leaves
                        // success false, and the loop tries again while i > 0.
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            // Example: with triesLeft 3 and three timeouts in a row, the third timeout is the
            // exception that gets logged and thrown.
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return result;
        }

        /// <summary>
        /// Uses the same loop as GetSurveyDataList. The initial null can only reach the caller if
        /// the service itself returned null, since a call with no successful attempt throws.
        /// </summary>
        public string GetDevices()
        {
            string retVal = null;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.GetDevices();
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Has no result, so an attempt counts as done as soon as the service call returns without
        /// throwing.
        /// </summary>
        public void RemoveDeviceFromList(string mac)
        {
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        _client.RemoveDeviceFromList(mac);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
        }

        /// <summary>
        /// Returns the string the service gives back for deviceName. The empty initial value is
        /// never returned on failure.
        /// </summary>
        public string RegisterDevice(string deviceName)
        {
            string retVal = "";
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.RegisterDevice(deviceName);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// key is passed by reference to the service, so after a successful attempt it holds
        /// whatever value the service set. Each retry sends key as the previous attempt left it.
        /// </summary>
        public string GetSurveyForm(string deviceName, ref string key)
        {
            string surveyXml = "";
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        surveyXml = _client.GetSurveyForm(deviceName, ref key);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return surveyXml;
        }

        /// <summary>
        /// Unlike the flag-returning operations below, a false answer here is a valid result and is
        /// not retried; only exceptions cause another attempt.
        /// </summary>
        public bool HasSurveyForm(string deviceName)
        {
            bool hasForm = false;
            bool success = false;

            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        hasForm = _client.HasSurveyForm(deviceName);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (FaultException ex) { _serviceException = ex; }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return hasForm;

        }

        /// <summary>
        /// The service's bool is treated as a success flag: false is recorded as a failure and
        /// retried. This method therefore returns true or throws, never false.
        /// </summary>
        public bool ResetServiceData(string sourceDevice)
        {
            bool retVal = false;
            bool success = false;
            try
            {

                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.ResetServiceData(sourceDevice);
                        // Example: false, then true, stops after the second attempt and returns
                        // true. False on every attempt ends by throwing the "answered false"
                        // exception.
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Retries a false answer like ResetServiceData does. After the final failure, it asks the
        /// service to remove the stored survey data for deviceName before throwing.
        /// </summary>
        public bool SubmitSurveyAnswers(string deviceName, string answersXml, string key)
        {
            bool retVal = false;
            bool success = false;
            int i = triesLeft;
            try
            {
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.SubmitSurveyAnswers(deviceName, answersXml, key);
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                // Runs on a channel of its own. If that fails too, its error is logged and the
                // submission's own error is still the one logged and thrown.
                try
                {
                    // This cleanup call gets exactly one attempt, whatever triesLeft is.
                    _client = _factory.CreateChannel();
                    _client.RemoveSurveyData(deviceName);
                }
                catch (Exception ex) { LogException(ex); }
                finally { CloseChannel(); }
                // Any error from the cleanup call has already been logged, so it appears in the
                // log before the submission's own error.
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Passes all six values to the service unchanged and returns the SurveyData it answers
        /// with. A false-like answer cannot occur here, so only exceptions are retried.
        /// </summary>
        public SurveyData SubmitSurveyForm(string deviceName, string surveyXml, string surveyID, string sourceDevice, string sourceDeviceAddress, string key)
        {
            SurveyData retVal = new SurveyData();
            bool success = false;
            try
            {

                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.SubmitSurveyForm(deviceName, surveyXml, surveyID, sourceDevice, sourceDeviceAddress, key);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Like HasSurveyForm, a false answer is a real result and is returned as it stands.
        /// </summary>
        public bool IsFormOverwritten(string deviceName, string key)
        {
            bool retVal = false;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.IsFormOverwritten(deviceName, key);
                        success = true;
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Retries a false answer like ResetServiceData does, so it returns true or throws.
        /// </summary>
        public bool ResetOverwrittenFlag(string deviceName)
        {
            bool retVal = false;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.ResetOverwrittenFlag(deviceName);
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Aborts the previous channel before each attempt opens a new one, so only one channel is
        /// subscribed for callbacks through this client at a time. That channel is left open.
        /// </summary>
        public bool Subscribe(string key)
        {
            bool retVal = false;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        // This loop has no finally calling CloseChannel. On later attempts, this
                        // line is what discards the channel a failed attempt left open.
                        if (_client != null)
                            ((ICommunicationObject)_client).Abort();

                        _client = _factory.CreateChannel();
                        retVal = _client.Subscribe(key);
                        // A false answer counts as a failure and is retried on a new channel, just
                        // like an exception.
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            // After a failed final attempt, that attempt's channel stays in _client until the next
            // Subscribe aborts it or another operation overwrites the field.
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Opens its own channel like the other operations rather than reusing the subscribed
        /// channel in _client, which it overwrites. It closes that new channel afterwards. A false
        /// answer is retried and, if it persists, ends in an exception.
        /// </summary>
        public bool Unsubscribe()
        {
            bool retVal = false;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.Unsubscribe();
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Uses the same false-as-failure loop, so it returns true or throws.
        /// </summary>
        public bool SimulateResponse(string key)
        {
            bool retVal = false;
            bool success = false;
            try
            {
                int i = triesLeft;
                while (!success && i > 0)
                {
                    i--;
                    try
                    {
                        _client = _factory.CreateChannel();
                        retVal = _client.SimulateResponse(key);
                        success = retVal;
                        if (!success) _serviceException = new Exception("The service answered false");
                    }
                    catch (FaultException ex) { _serviceException = ex; }
                    catch (Exception ex) { _serviceException = ex; }
                    finally { CloseChannel(); }
                }
            }
            catch (Exception ex) { _serviceException = ex; }
            if (!success)
            {
                LogException(_serviceException);
                throw _serviceException;
            }
            return retVal;
        }

        /// <summary>
        /// Writes only when the debug marker file exists, so creating that file turns logging on;
        /// entries are appended to a separate log file. If that log cannot be opened, or error is
        /// null, nothing is written and nothing is thrown.
        /// </summary>
        internal void LogException(Exception error)
        {
            String logFile = @"c:\lannoto\pxformsdebug.txt";
            if (!System.IO.File.Exists(logFile))
                return;

            System.IO.TextWriter log = null;

            try
            {
                log = System.IO.File.AppendText(@"c:\lannoto\pxformslog.txt");

            }
            catch (Exception)
            {
            }
            if (log != null && error != null)
            {

                // Each entry records a timestamp, the exception type, message and stack trace,
                // plus one level of inner exception. Deeper inner exceptions are not written.
                log.WriteLine("SurveyDataServiceClient : " + DateTime.Now.ToString());
                log.WriteLine("Exception: " + error.GetType().Name + " - " + error.Message);
                log.WriteLine("StackTrace: " + error.StackTrace);
                if (error.InnerException != null)
                {
                    log.WriteLine("InnerException: " + error.InnerException.GetType().Name + " - " +
                        error.InnerException.Message);
                    log.WriteLine("StackTrace: " + error.InnerException.StackTrace);
                }
                log.Close();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// A faulted factory can only be aborted, and a factory already closed is left alone;
        /// otherwise Close is tried. Communication and timeout errors from Close end in Abort and
        /// are swallowed, so a using block that is exiting with an operation's exception does not
        /// have that exception replaced by them. Any other error aborts the factory and is
        /// rethrown. _client is not touched here.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_factory.State == CommunicationState.Faulted)
                    _factory.Abort();
                else if (!(_factory.State == CommunicationState.Closed))
                    _factory.Close();

            }
            catch (CommunicationException)
            {
                _factory.Abort();
            }
            catch (TimeoutException)
            {
                _factory.Abort();
            }
            catch (Exception) // catch anything else here
            {
                _factory.Abort();
                throw;
            }
        }

        #endregion
    }
}
