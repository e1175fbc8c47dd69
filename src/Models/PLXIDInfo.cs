/*
 * Mutable customer profile made only of string properties, each null until assigned.
 */
namespace ServerManager.Models
{
    public class PLXIDInfo
    {
        public string taxnumber { get; set; }
        public string plxidtype { get; set; }
        public string balanceStatus { get; set; }
        public string emailAddress { get; set; }
        public string phone { get; set; }
        public string customerName { get; set; }
    }
}
