// Stand-in for the survey data service's library: the service contract WCFLib's clients call.
using System.Collections.Generic;
using System.ServiceModel;

namespace PServiceLib
{
    [ServiceContract(CallbackContract = typeof(ISurveyCallback))]
    public interface ISurveyDataService
    {
        [OperationContract]
        List<SurveyData> GetSurveyDataList();

        [OperationContract]
        string GetDevices();

        [OperationContract]
        void RemoveDeviceFromList(string mac);

        [OperationContract]
        string RegisterDevice(string deviceName);

        [OperationContract]
        string GetSurveyForm(string deviceName, ref string key);

        [OperationContract]
        bool HasSurveyForm(string deviceName);

        [OperationContract]
        bool ResetServiceData(string sourceDevice);

        [OperationContract]
        bool SubmitSurveyAnswers(string deviceName, string answersXml, string key);

        [OperationContract]
        void RemoveSurveyData(string deviceName);

        [OperationContract]
        SurveyData SubmitSurveyForm(string deviceName, string surveyXml, string surveyID, string sourceDevice, string sourceDeviceAddress, string key);

        [OperationContract]
        bool IsFormOverwritten(string deviceName, string key);

        [OperationContract]
        bool ResetOverwrittenFlag(string deviceName);

        [OperationContract]
        bool Subscribe(string key);

        [OperationContract]
        bool Unsubscribe();

        [OperationContract]
        bool SimulateResponse(string key);
    }
}
