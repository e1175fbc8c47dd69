/*
 * Search request whose type and value are fixed by the constructor; apiname and requestid start
 * null and are set afterwards.
 */
namespace ServerManager.Models
{
    public class BRITETORIdRequest
    {
        public BRITETORIdRequest(string type, string value)
        {
            this.type = type;
            this.value = value;
        }

        public string type { get; set; }
        public string value { get; set; }
        public string apiname { get; set; }
        public string requestid { get; set; }
    }
}
