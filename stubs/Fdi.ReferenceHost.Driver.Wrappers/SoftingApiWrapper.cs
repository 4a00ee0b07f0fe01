// STAND-IN: not the FDI reference host's Softing API wrapper. The wrapper, the Softing PROFIusb
// board and the PROFIBUS devices behind it can't be had here, so this simulates them with the
// members the driver calls: one bus for the process, on which a DPV1 slave answers at every
// address 0 to 125 but the board's own, keeps the records written to it and holds one class-2
// connection. On a real installation the reference host's wrapper assembly takes its place.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Fdi.ReferenceHost.Driver.Wrappers
{
    public class SoftingWrapperException : Exception
    {
        public SoftingWrapperException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class SoftingWrapperAbortException : SoftingWrapperException
    {
        public SoftingWrapperAbortException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }

    public class SoftingConnectResponse
    {
        public byte destApi;
        public byte destScl;
        public IntPtr destNetMacAddr;
        public byte destNetMacAddrDataLen;
        public byte srcApi;
        public byte srcScl;
        public IntPtr srcNetMacAddr;
        public byte srcNetMacAddrDataLen;
        public byte maxDataLen;
    }

    public class SoftingReadData
    {
        public byte[] data;
    }

    public class SoftingApiWrapper : IDisposable
    {
        #region Constants
        private const int HIGHEST_SLAVE_ADDRESS = 125;
        private const int MAX_DATA_LEN = 240;
        private const byte NETWORK_ADDRESS_LEN = 6;
        private const int ERROR_NO_STATION = 2;
        private const int ERROR_INVALID_PARAMETER = 3;
        private const int ERROR_INVALID_INDEX = 0xB0;
        private const int ERROR_WRITE_LENGTH = 0xB1;
        private const int ERROR_CONNECTION_ABORTED = 239;
        #endregion

        #region Simulated bus
        private class Slave
        {
            public SoftingApiWrapper mOwner;
            public Dictionary<int, byte[]> mRecords = new Dictionary<int, byte[]>();
        }

        private static readonly Dictionary<byte, Slave> mBus = new Dictionary<byte, Slave>();
        #endregion

        #region Class Members
        private int mStationAddress;
        private int mDataBufferLength;
        private Slave mSlave;
        #endregion

        #region Board
        public static bool IsAvailable()
        {
            return true;
        }

        public static List<int> GetBoardNumberList()
        {
            return new List<int> { 0 };
        }

        public void SetStationAddress(int stationAddress)
        {
            mStationAddress = stationAddress;
        }

        public void SetCnfDataBufferLength(ushort dataBufferLength)
        {
            mDataBufferLength = dataBufferLength;
        }

        // The simulated bus has no timing and no further limits: these settings are taken and not used.
        public void SetTimeout(int readTimeout, int writeTimeout) { }
        public void SetBoardNo(int boardNo) { }
        public void SetBaudRateIndex(int baudrateIndex, bool isSetDefaultBusParameter) { }
        public void SetHighestStationAddress(int highestStationAddress) { }
        public void SetMaxRetryLimit(int maxRetries) { }
        public void SetGapUpdateFactor(int gapUpdateFactor) { }
        public void SetSlotTime(int slotTime) { }
        public void SetQuietTime(int quietTime) { }
        public void SetTargetRotationTime(int targetRotationTime) { }
        public void SetSetupTime(int setupTime) { }
        public void SetMinStationDelay(int minStationDelay) { }
        public void SetMaxStationDelay(int maxStationDelay) { }
        public void SetCnfMaxNumberSlaves(byte maxNumberSlaves) { }
        public void SetCnfMaxSlaveOutputLen(byte maxSlaveOutputLen) { }
        public void SetCnfMaxSlaveInputLen(byte maxSlaveInputLen) { }
        public void SetCnfMaxSlaveDiagLen(byte maxSlaveDiagLen) { }
        public void SetCnfMaxSlaveDiagEntries(ushort maxSlaveDiagEntries) { }
        public void SetCnfMaxBusParaLen(ushort maxBusParaLen) { }
        public void SetCnfMaxSlaveParaLen(ushort maxSlaveParaLen) { }

        public void Setup()
        {
            if (mStationAddress > HIGHEST_SLAVE_ADDRESS)
            {
                throw new SoftingWrapperException(ERROR_INVALID_PARAMETER, string.Format("Station address {0} is out of range", mStationAddress));
            }
        }

        public void Cleanup()
        {
            Release();
        }

        public void Dispose()
        {
        }
        #endregion

        #region DPV1 class-2 services
        public SoftingConnectResponse Connect(byte deviceAddress, byte srcApi, byte srcScl, IntPtr srcNetMacAddr, byte destApi, byte destScl, IntPtr destNetMacAddr)
        {
            if ((deviceAddress == mStationAddress) || (deviceAddress > HIGHEST_SLAVE_ADDRESS))
            {
                throw new SoftingWrapperAbortException(ERROR_NO_STATION, string.Format("No station answers at address {0}", deviceAddress));
            }
            lock (mBus)
            {
                Slave slave;
                if (!mBus.TryGetValue(deviceAddress, out slave))
                {
                    slave = new Slave();
                    mBus.Add(deviceAddress, slave);
                }
                Release();
                slave.mOwner = this;
                mSlave = slave;
            }

            SoftingConnectResponse response = new SoftingConnectResponse();
            response.destApi = destApi;
            response.destScl = destScl;
            response.destNetMacAddr = destNetMacAddr;
            response.destNetMacAddrDataLen = (destNetMacAddr == IntPtr.Zero) ? (byte)0 : NETWORK_ADDRESS_LEN;
            response.srcApi = srcApi;
            response.srcScl = srcScl;
            response.srcNetMacAddr = srcNetMacAddr;
            response.srcNetMacAddrDataLen = (srcNetMacAddr == IntPtr.Zero) ? (byte)0 : NETWORK_ADDRESS_LEN;
            response.maxDataLen = (byte)MaxDataLen;
            return response;
        }

        public SoftingReadData SendReadRequest(byte deviceAddress, byte index, byte slot)
        {
            lock (mBus)
            {
                byte[] record;
                if (!ConnectedSlave(deviceAddress).mRecords.TryGetValue((slot << 8) | index, out record))
                {
                    throw new SoftingWrapperException(ERROR_INVALID_INDEX, string.Format("No record at slot {0}, index {1}", slot, index));
                }
                SoftingReadData readData = new SoftingReadData();
                readData.data = (byte[])record.Clone();
                return readData;
            }
        }

        public void SendWriteRequest(byte deviceAddress, byte index, byte slot, IntPtr data, short length)
        {
            lock (mBus)
            {
                Slave slave = ConnectedSlave(deviceAddress);
                if (length > MaxDataLen)
                {
                    throw new SoftingWrapperException(ERROR_WRITE_LENGTH, string.Format("{0} bytes exceed the max data length {1}", length, MaxDataLen));
                }
                byte[] record = new byte[length];
                Marshal.Copy(data, record, 0, length);
                slave.mRecords[(slot << 8) | index] = record;
            }
        }

        public void Disconnect()
        {
            Release();
        }
        #endregion

        #region Private functions
        private int MaxDataLen
        {
            get { return Math.Min(mDataBufferLength, MAX_DATA_LEN); }
        }

        private Slave ConnectedSlave(byte deviceAddress)
        {
            Slave slave;
            if (!mBus.TryGetValue(deviceAddress, out slave) || (slave.mOwner != this))
            {
                throw new SoftingWrapperAbortException(ERROR_CONNECTION_ABORTED, string.Format("Connection to address {0} aborted", deviceAddress));
            }
            return slave;
        }

        private void Release()
        {
            lock (mBus)
            {
                if ((mSlave != null) && (mSlave.mOwner == this))
                {
                    mSlave.mOwner = null;
                }
                mSlave = null;
            }
        }
        #endregion
    }
}
