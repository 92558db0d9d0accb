/*
 * Stored row shape of NodeInformation: a signed key/value pair with its insertion time.
 */
using System;

namespace ZenriLio.Service.Repository.Repositories.SqlServerCe
{
    public class SqlCeNodeInformation
    {
        public String Key { get; set; }
        public String Value { get; set; }
        public DateTime InsertionUTC { get; set; }
        public String Signature { get; set; }
    }
}
