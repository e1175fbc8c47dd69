/*
 * Mutable request record holding a BigInteger agasTransId, a decimal amount and buyer strings such
 * as plate number, tax code, name, address and email.
 */
using System.Numerics;

namespace ServerManager.Models
{
    public class FEAPReq
    {
        public string apiname { get; set; }
        public BigInteger agasTransId { get; set; }
        public string plateNumber { get; set; }
        public decimal amount { get; set; }
        public string taxCode { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string email { get; set; }
        public string buyer { get; set; }
        public string britetorId { get; set; }
    }
}
