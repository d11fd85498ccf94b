// Stand-in for the survey data service: one in-memory instance holding the registered devices,
// one form per device, and the listeners subscribed by key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace PServiceLib
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SurveyDataService : ISurveyDataService
    {
        private readonly List<string> devices = new List<string>();
        private readonly Dictionary<string, SurveyData> forms = new Dictionary<string, SurveyData>();
        private readonly Dictionary<string, ISurveyCallback> listeners = new Dictionary<string, ISurveyCallback>();

        public List<SurveyData> GetSurveyDataList()
        {
            return forms.Values.ToList();
        }

        public string GetDevices()
        {
            return string.Join(";", devices);
        }

        public void RemoveDeviceFromList(string mac)
        {
            devices.Remove(mac);
        }

        public string RegisterDevice(string deviceName)
        {
            if (!devices.Contains(deviceName))
            {
                devices.Add(deviceName);
            }
            return GetDevices();
        }

        public string GetSurveyForm(string deviceName, ref string key)
        {
            SurveyData form;
            if (!forms.TryGetValue(deviceName, out form))
            {
                return "";
            }
            key = form.Key;
            return form.SurveyXml;
        }

        public bool HasSurveyForm(string deviceName)
        {
            SurveyData form;
            return forms.TryGetValue(deviceName, out form) && form.AnswersXml == null;
        }

        public bool ResetServiceData(string sourceDevice)
        {
            foreach (SurveyData form in forms.Values.Where(f => f.SourceDevice == sourceDevice).ToList())
            {
                forms.Remove(form.DeviceName);
            }
            return true;
        }

        /// <summary>
        /// Stores the answers and hands them to the listener subscribed with the form's key. The
        /// callback runs on a thread of its own and its reply is not awaited.
        /// </summary>
        public bool SubmitSurveyAnswers(string deviceName, string answersXml, string key)
        {
            SurveyData form;
            if (!forms.TryGetValue(deviceName, out form) || form.Key != key)
            {
                return false;
            }
            form.AnswersXml = answersXml;

            ISurveyCallback listener;
            if (listeners.TryGetValue(key, out listener))
            {
                ((IContextChannel)listener).OperationTimeout = TimeSpan.FromSeconds(5);
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        listener.OnAnswerAdded(deviceName, answersXml, form.SurveyID);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("SurveyDataService: callback for key " + key + " ended with " + ex.GetType().Name);
                    }
                });
            }
            return true;
        }

        public void RemoveSurveyData(string deviceName)
        {
            forms.Remove(deviceName);
        }

        public SurveyData SubmitSurveyForm(string deviceName, string surveyXml, string surveyID, string sourceDevice, string sourceDeviceAddress, string key)
        {
            SurveyData previous;
            bool overwritten = forms.TryGetValue(deviceName, out previous) && previous.AnswersXml == null;
            SurveyData form = new SurveyData()
            {
                DeviceName = deviceName,
                SurveyXml = surveyXml,
                SurveyID = surveyID,
                SourceDevice = sourceDevice,
                SourceDeviceAddress = sourceDeviceAddress,
                Key = key,
                Overwritten = overwritten
            };
            forms[deviceName] = form;
            return form;
        }

        public bool IsFormOverwritten(string deviceName, string key)
        {
            SurveyData form;
            return forms.TryGetValue(deviceName, out form) && form.Key != key && form.Overwritten;
        }

        public bool ResetOverwrittenFlag(string deviceName)
        {
            SurveyData form;
            if (!forms.TryGetValue(deviceName, out form))
            {
                return false;
            }
            form.Overwritten = false;
            return true;
        }

        public bool Subscribe(string key)
        {
            listeners[key] = OperationContext.Current.GetCallbackChannel<ISurveyCallback>();
            return true;
        }

        /// <summary>
        /// Drops every subscription whose callbacks go to the caller's machine: each client call
        /// comes on a channel of its own, so the machine is what the caller's channels share.
        /// </summary>
        public bool Unsubscribe()
        {
            string caller = CallbackHost(OperationContext.Current.GetCallbackChannel<ISurveyCallback>());
            List<string> keys = listeners.Where(l => CallbackHost(l.Value) == caller).Select(l => l.Key).ToList();
            keys.ForEach(k => listeners.Remove(k));
            return keys.Count > 0;
        }

        private static string CallbackHost(ISurveyCallback callback)
        {
            return ((IContextChannel)callback).RemoteAddress.Uri.Host;
        }

        public bool SimulateResponse(string key)
        {
            SurveyData form = forms.Values.FirstOrDefault(f => f.Key == key);
            return form != null && SubmitSurveyAnswers(form.DeviceName, form.SurveyXml, key);
        }
    }
}
