namespace WCFLibExample
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using PServiceLib;
    using WCFLib;

    /// <summary>
    /// Prints the answers the service hands on and says when they have come.
    /// </summary>
    internal class PrintingListener : ISurveyCallback
    {
        public readonly ManualResetEvent Answered = new ManualResetEvent(false);

        public bool OnAnswerAdded(string devName, string answerXml, string surveyID)
        {
            Console.WriteLine("Answers from {0} to survey {1}: {2}", devName, surveyID, answerXml);
            Answered.Set();
            return true;
        }
    }

    internal class Program
    {
        // Usage: WCFLibExample.exe [DEVICE [FORMXML [ANSWERSXML]]]
        private static void Main(string[] args)
        {
            string device = args.Length > 0 ? args[0] : "Device1";
            string formXml = args.Length > 1 ? args[1] : "<survey><question id=\"1\">How are you?</question></survey>";
            string answersXml = args.Length > 2 ? args[2] : "<answers><answer id=\"1\">Fine</answer></answers>";
            string address = "net.tcp://127.0.0.1:8733/SurveyDataService";

            // The service's part: the stand-in survey data service on net.tcp.
            ServiceHost host = new ServiceHost(new SurveyDataService());
            host.AddServiceEndpoint(typeof(ISurveyDataService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();

            // Mono's net.tcp service never acknowledges a channel's close, so each close waits out
            // CloseTimeout; the session ends all the same.
            CustomBinding binding = new CustomBinding(new NetTcpBinding(SecurityMode.None)) { CloseTimeout = TimeSpan.FromSeconds(0.5) };
            EndpointAddress endpoint = new EndpointAddress(address);
            PrintingListener listener = new PrintingListener();
            using (SurveyDataServiceClient listenerClient = new SurveyDataServiceClient(new InstanceContext(listener), binding, endpoint))
            using (SurveyDataServiceClient client = new SurveyDataServiceClient(new InstanceContext(new PrintingListener()), binding, endpoint))
            {
                string key = Guid.NewGuid().ToString();
                client.RegisterDevice(device);
                listenerClient.Subscribe(key);
                client.SubmitSurveyForm(device, formXml, "Survey1", Environment.MachineName, address, key);

                // The device's part: it checks for a form, gets it with its key and answers it.
                string deviceKey = "";
                if (client.HasSurveyForm(device))
                {
                    Console.WriteLine("Form for {0}: {1}", device, client.GetSurveyForm(device, ref deviceKey));
                    client.SubmitSurveyAnswers(device, answersXml, deviceKey);
                }
                if (!listener.Answered.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("No answers came through the callback.");
                }

                Console.WriteLine("Devices: " + client.GetDevices());
                foreach (SurveyData data in client.GetSurveyDataList())
                {
                    Console.WriteLine("Survey data: {0} {1} from {2}, key {3}, answers {4}", data.DeviceName, data.SurveyID, data.SourceDevice, data.Key, data.AnswersXml);
                }
            }
            host.Close();
        }
    }
}
