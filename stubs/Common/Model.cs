// Stand-in for the outside library Common (Common.Model): the database settings the program reads.
using System;

namespace Common.Model
{
    public class DbConfig
    {
        public string E_PROVIDER { get; set; }
        public string SERVER { get; set; }
        public string USER { get; set; }
        public string PASSWORD { get; set; }
        public string DB_EGAS { get; set; }
        public string DB_AGAS { get; set; }
        public string DB_AGAS_CMD { get; set; }
        public string POSC { get; set; }
        public string POSID { get; set; }
        public string POSNAME { get; set; }
        public string COMCODE { get; set; }
        public KTMConfig KTMConfig { get; set; }
    }

    /// <summary>
    /// The station's settings, read from md.sysparams rows whose C is a member's name.
    /// </summary>
    public class KTMConfig
    {
        public string port { get; set; }
        public decimal MinRevert { get; set; }
        public string KTM_BRITETOR_SCKEY_GEN { get; set; }
        public int KTM_BRITETOR_TIMEOUT { get; set; }
        public string KTM_BRITETOR_URL_GET_TOKEN { get; set; }
        public object KTM_BRITETOR_ACCOUNT { get; set; }
        public string KTM_BRITETOR_URL_WRITELOG { get; set; }
        public string KTM_BRITETOR_URL_POINT { get; set; }
        public string KTM_BRITETOR_URL_SEARCH { get; set; }
        public string KTM_ERECEIPT_URL { get; set; }
        public string KTM_EGAS_URL { get; set; }

        public bool checkFull()
        {
            return !String.IsNullOrEmpty(port) && !String.IsNullOrEmpty(KTM_BRITETOR_URL_WRITELOG) && !String.IsNullOrEmpty(KTM_BRITETOR_URL_POINT)
                && !String.IsNullOrEmpty(KTM_BRITETOR_URL_SEARCH) && !String.IsNullOrEmpty(KTM_ERECEIPT_URL);
        }
    }
}
