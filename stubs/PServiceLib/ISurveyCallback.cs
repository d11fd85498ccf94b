// Stand-in for the survey data service's library: the callback contract its listeners implement.
using System.ServiceModel;

namespace PServiceLib
{
    public interface ISurveyCallback
    {
        /// <summary>
        /// Hands a device's answers to the listener subscribed with the form's key; the reply tells
        /// the service whether the listener took them.
        /// </summary>
        [OperationContract]
        bool OnAnswerAdded(string devName, string answerXml, string surveyID);
    }
}
