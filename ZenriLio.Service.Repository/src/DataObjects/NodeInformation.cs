/*
 * A signed key/value entry with its insertion time. The constants are key names, and each one's
 * value equals its own name.
 */
using System;
using ZenriLio.Service.Repository;

namespace ZenriLio.Service.Repository.DataObjects
{
    [Serializable]
    public class NodeInformation
    {
        public const string DeploymentId = "DeploymentId";
        public const string HardwareFingerprint = "HardwareFingerprint";
        public const string ServiceAddress = "ServiceAddress";
        public const string ServicePort = "ServicePort";
        public const string LatestReportGenerated = "LatestReportGenerated";
        public const string LatestReportSent = "LatestReportSent";
        public const string Sequencer = "Sequencer";

        public string Key { get; set; }
        public string Value { get; set; }
        public string Signature { get; set; }
        public DateTime InsertionUTC { get; set; }


        public NodeInformation(string key, string value, DateTime insertionUTC, string signature)
        {
            Key = key;
            Value = value;
            InsertionUTC = insertionUTC;
            Signature = signature;
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a null Value. It throws FormatException for non-numeric
        /// text and OverflowException outside the int range.
        /// </summary>
        public int GetIntValue()
        {
            return Convert.ToInt32(Value);
        }
    }
}
