/*
 * Client of the SOAP licensing service (an ASMX-style service, namespace http://tempuri.org/):
 * test connection, activation, deactivation and blacklist check. The endpoint comes from the
 * program's config, <system.serviceModel><client> with contract "ServiceReference1.Service1Soap".
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace CommandHandler_1_0.ServiceReference1
{
    [CollectionDataContract(Name = "ArrayOfString", Namespace = "http://tempuri.org/", ItemName = "string")]
    public class ArrayOfString : List<string>
    {
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class ACTRet
    {
        [DataMember]
        public int iRet;
        [DataMember]
        public string lic;
    }

    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "ServiceReference1.Service1Soap")]
    public interface Service1Soap
    {
        [OperationContract(Action = "http://tempuri.org/TestConnection", ReplyAction = "*")]
        string TestConnection();

        [OperationContract(Action = "http://tempuri.org/ActivateLic", ReplyAction = "*")]
        ACTRet ActivateLic(string lic, string hwfp);

        [OperationContract(Action = "http://tempuri.org/DeactivateSN", ReplyAction = "*")]
        bool DeactivateSN(string sn, string hwfp);

        [OperationContract(Action = "http://tempuri.org/CheckBlacklist", ReplyAction = "*")]
        string CheckBlacklist(ArrayOfString serials, string hwfp);
    }

    public class Service1SoapClient : ClientBase<Service1Soap>, Service1Soap
    {
        public string TestConnection()
        {
            return Channel.TestConnection();
        }

        public ACTRet ActivateLic(string lic, string hwfp)
        {
            return Channel.ActivateLic(lic, hwfp);
        }

        public bool DeactivateSN(string sn, string hwfp)
        {
            return Channel.DeactivateSN(sn, hwfp);
        }

        public string CheckBlacklist(ArrayOfString serials, string hwfp)
        {
            return Channel.CheckBlacklist(serials, hwfp);
        }
    }
}
