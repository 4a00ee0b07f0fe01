/*
 * Defines the driver-neutral messages that pass between a caller and an ICommDriver. Requests for
 * connect, disconnect and read or write transactions are plain objects with settable properties.
 * Responses take their results through constructors and expose them read-only. The DPV1 and
 * PROFIBUS subclasses add addressing: API, SCL, network MAC address, device address, slot and
 * index.
 */
using System;
using System.Runtime.Serialization;

namespace Welbetor.CommDriver.DataTypes
{
    public enum CommDriverType
    {
        Profibus
    }

    /// <summary>
    /// Has no members of its own and serves as the base for driver settings. Because it is a data
    /// contract, a derived [DataContract] class such as SoftingDriverInfo can add [DataMember]
    /// properties and serialize through it.
    /// </summary>
    [DataContract]
    public class DriverInfo
    {
    }

    public class DriverException : Exception
    {
        public DriverException(string message) : base(message)
        {
        }
    }

    #region Network address
    /// <summary>
    /// Fixed once constructed, but the MAC array is kept as the reference passed in and may be
    /// null.
    /// </summary>
    public class ProfibusDriverNetworkAddress
    {
        public ProfibusDriverNetworkAddress(byte api, byte scl, byte[] networkMacAddress)
        {
            Api = api;
            Scl = scl;
            NetworkMacAddress = networkMacAddress;
        }

        public byte Api { get; private set; }
        public byte Scl { get; private set; }
        public byte[] NetworkMacAddress { get; private set; }
    }
    #endregion

    #region Connect
    public class DriverConnectRequest
    {
    }

    public class Dpv1DriverConnectRequest : DriverConnectRequest
    {
        /// <summary>
        /// The device address travels as text, for example "30" from the command line or a test.
        /// The API and both network addresses are optional, so the addresses may stay null.
        /// </summary>
        public string DeviceAddress { get; set; }
        public byte Api { get; set; }
        public ProfibusDriverNetworkAddress SrcNetworkAddress { get; set; }
        public ProfibusDriverNetworkAddress DestNetworkAddress { get; set; }
    }

    public class DriverConnectResponse
    {
        public DriverConnectResponse(string errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public class Dpv1DriverConnectResponse : DriverConnectResponse
    {
        /// <summary>
        /// The error form leaves Api, DeviceAddress and MaxDataLen at 0. The success form below
        /// sets both error strings to string.Empty. The network addresses are not set by either
        /// constructor, so they are assigned afterwards.
        /// </summary>
        public Dpv1DriverConnectResponse(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }

        public Dpv1DriverConnectResponse(byte api, byte deviceAddress, byte maxDataLen) : base(string.Empty, string.Empty)
        {
            Api = api;
            DeviceAddress = deviceAddress;
            MaxDataLen = maxDataLen;
        }

        public byte Api { get; private set; }
        public byte DeviceAddress { get; private set; }
        public byte MaxDataLen { get; private set; }
        public ProfibusDriverNetworkAddress DestNetworkAddress { get; set; }
        public ProfibusDriverNetworkAddress SrcNetworkAddress { get; set; }
    }
    #endregion

    #region Disconnect
    public class DriverDisconnectRequest
    {
    }

    public class DriverDisconnectResponse
    {
        /// <summary>
        /// Chains to the two-argument constructor with empty error code and message.
        /// </summary>
        public DriverDisconnectResponse() : this(string.Empty, string.Empty)
        {
        }

        public DriverDisconnectResponse(string errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }
    #endregion

    #region Transaction
    public class DriverTransactionRequest
    {
        /// <summary>
        /// Chosen by the caller, as in the example's ids 1 and 2. The response carries a RequestId
        /// of its own.
        /// </summary>
        public int RequestId { get; set; }
    }

    public class ProfibusDriverReadTransactionRequest : DriverTransactionRequest
    {
        public byte Slot { get; set; }
        public byte Index { get; set; }
    }

    public class ProfibusDriverWriteTransactionRequest : DriverTransactionRequest
    {
        public byte Slot { get; set; }
        public byte Index { get; set; }
        /// <summary>
        /// The payload to write, kept by reference.
        /// </summary>
        public byte[] RequestByte { get; set; }
    }

    public class DriverTransactionResponse
    {
        public DriverTransactionResponse(byte[] data, int requestId, string errorCode, string errorMessage)
        {
            // Data, like every field here, is stored as given, so it can be null.
            Data = data;
            RequestId = requestId;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public byte[] Data { get; private set; }
        public int RequestId { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }
    #endregion
}
