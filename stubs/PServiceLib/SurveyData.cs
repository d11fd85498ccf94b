// Stand-in for the survey data service's library: one survey form sent to a device.
using System.Runtime.Serialization;

namespace PServiceLib
{
    [DataContract]
    public class SurveyData
    {
        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string SurveyXml { get; set; }

        [DataMember]
        public string SurveyID { get; set; }

        [DataMember]
        public string SourceDevice { get; set; }

        [DataMember]
        public string SourceDeviceAddress { get; set; }

        [DataMember]
        public string Key { get; set; }

        /// <summary>
        /// Null until the device has answered the form.
        /// </summary>
        [DataMember]
        public string AnswersXml { get; set; }

        /// <summary>
        /// Set when this form replaced one whose answers had not come in.
        /// </summary>
        [DataMember]
        public bool Overwritten { get; set; }
    }
}
