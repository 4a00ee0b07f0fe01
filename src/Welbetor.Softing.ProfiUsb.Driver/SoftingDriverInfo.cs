/*
 * Holds the settings a Softing PROFIusb driver is initialised with: bus parameters, configuration
 * limits named Cnf and read and write timeouts. Each setting is a public [DataMember] property, so
 * callers can override single values, as the tests do with StationAddress, or serialize the whole
 * set. The constructor gives every property a value, so a plain new instance can be passed
 * straight to Init.
 */
using System.Runtime.Serialization;
using Welbetor.CommDriver.DataTypes;

namespace Welbetor.Softing.ProfiUsb.Driver
{
    [DataContract]
    public class SoftingDriverInfo : DriverInfo
    {
        #region Constructor
        /// <summary>
        /// These defaults apply only to instances made with new. DataContractSerializer does not
        /// run constructors, so a member missing from serialized data comes back as 0 or false.
        /// </summary>
        public SoftingDriverInfo()
        {
            // A class-2 master at station address 1 on board 0, with the board's default bus parameters
            BoardNo = 0;
            StationAddress = 1;
            BaudrateIndex = 6;
            HighestStationAddress = 126;
            MaxRetries = 1;
            GapUpdateFactor = 10;
            SlotTime = 300;
            QuietTime = 0;
            TargetRotationTime = 10000;
            SetupTime = 1;
            MinStationDelay = 11;
            MaxStationDelay = 150;
            IsSetDefaultBusParameter = true;

            // The tests expect a connect made with these defaults to report a max data length of
            // 240, the value of CnfDataBufferLength.
            CnfDataBufferLength = 240;
            CnfMaxNumberSlaves = 126;
            CnfMaxSlaveOutputLength = 244;
            CnfMaxSlaveInputLength = 244;
            CnfMaxSlaveDiagLength = 244;
            CnfMaxSlaveDiagEntries = 100;
            CnfMaxBusParamLength = 128;
            CnfMaxSlaveParamLength = 244;

            // milliseconds
            ReadTimeout = 5000;
            // No range check is made here; any int is stored as given.
            WriteTimeout = 5000;
        }
        #endregion

        #region Properties
        [DataMember] public int BoardNo { get; set; }
        [DataMember] public int StationAddress { get; set; }
        [DataMember] public int BaudrateIndex { get; set; }
        [DataMember] public int HighestStationAddress { get; set; }
        [DataMember] public int MaxRetries { get; set; }
        [DataMember] public int GapUpdateFactor { get; set; }
        [DataMember] public int SlotTime { get; set; }
        [DataMember] public int QuietTime { get; set; }
        [DataMember] public int TargetRotationTime { get; set; }
        [DataMember] public int SetupTime { get; set; }
        [DataMember] public int MinStationDelay { get; set; }
        [DataMember] public int MaxStationDelay { get; set; }
        [DataMember] public bool IsSetDefaultBusParameter { get; set; }

        [DataMember] public int CnfDataBufferLength { get; set; }
        [DataMember] public int CnfMaxNumberSlaves { get; set; }
        [DataMember] public int CnfMaxSlaveOutputLength { get; set; }
        [DataMember] public int CnfMaxSlaveInputLength { get; set; }
        [DataMember] public int CnfMaxSlaveDiagLength { get; set; }
        [DataMember] public int CnfMaxSlaveDiagEntries { get; set; }
        [DataMember] public int CnfMaxBusParamLength { get; set; }
        [DataMember] public int CnfMaxSlaveParamLength { get; set; }

        [DataMember] public int ReadTimeout { get; set; }
        [DataMember] public int WriteTimeout { get; set; }
        #endregion
    }
}
