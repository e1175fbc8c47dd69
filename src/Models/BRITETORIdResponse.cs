using System;

namespace ServerManager.Models
{
    public class BRITETORIdResponse
    {
        public string statuscode { get; set; }
        public string taxnumber { get; set; }
        public string plxid { get; set; }
        public string voucherid { get; set; }

        public bool isValid()
        {
            throw new NotImplementedException();
        }
    }
}
