/*
 * Adapts a Softing PROFIBUS USB board to the generic communication-driver interface by wrapping
 * SoftingApiWrapper and translating between the driver request/response types and the wrapper's
 * calls. Connect first builds and sets up a wrapper from configuration, then opens a DPV1
 * connection to the requested device and remembers its address. Read and write transactions, and
 * ReconnectDriver, reuse that wrapper and address. The wrapper field is the shared state:
 * abort-type wrapper errors, Disconnect and Dispose tear it down, and CheckDriver treats a null
 * wrapper as "not initialized". Errors are mostly returned as error codes and messages inside
 * response objects rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Serialization;
using Welbetor.CommDriver.DataTypes;
using Welbetor.CommDriver.Interface;
using Fdi.ReferenceHost.Driver.Wrappers;
using Microsoft.Win32;

namespace Welbetor.Softing.ProfiUsb.Driver
{
    /// <summary>
    /// Implements ICommDriver for PROFIBUS. Callers should call Init, then Connect, before
    /// PerformTransaction, because transactions need both a configured wrapper and the device
    /// address stored by a successful connect.
    /// </summary>
    public class SoftingProfiUsbDriver : ICommDriver, IDisposable
    {
        #region Properties
        #region HasConnection
        /// <summary>
        /// Set to true in ConfigureSoftingDriver only after the wrapper's Setup succeeds, which is
        /// before any device connect. Cleared by Disconnect and by OnAbortRequested.
        /// </summary>
        private bool mHasConnection;
        public bool HasConnection
        {
            get { return mHasConnection; }
        }
        #endregion

        #region DriverType
        public CommDriverType DriverType
        {
            get { return CommDriverType.Profibus; }
        }
        #endregion
        #endregion

        #region Events
        /// <summary>
        /// Raised by OnAbortRequested with the wrapper's error code and message, after the wrapper
        /// has already been released.
        /// </summary>
        public event AbortRequestedEventHandler AbortRequestedEvent;
        #endregion

        #region Class Members
        /// <summary>
        /// Null until ConfigureSoftingDriver finds an available library with at least one board and
        /// Setup succeeds. Null again after Disconnect or an abort; CheckDriver treats null as the
        /// failure case.
        /// </summary>
        private SoftingApiWrapper mSoftingWrapper;
        /// <summary>
        /// Decimal text of the connected device address, stored after a successful Connect or
        /// ReconnectDriver. Read and write parse it back to a byte for every request.
        /// </summary>
        private string mDeviceAddress;

        // Store connect request
        private DriverConnectRequest mConnectRequest;
        /// <summary>
        /// Configuration passed to Init. ConfigureSoftingDriver uses it only when it is a
        /// SoftingDriverInfo; otherwise the file-based settings are loaded instead.
        /// </summary>
        private DriverInfo mDriverInfo;
        #endregion

        #region Constructor and Destructor
        public SoftingProfiUsbDriver()
        {
            mHasConnection = false;
        }
        #endregion

        #region Functions
        /// <summary>
        /// Only stores the settings; nothing is configured until Connect.
        /// </summary>
        public void Init(DriverInfo driverInfo)
        {
            mDriverInfo = driverInfo;
        }

        /// <summary>
        /// Calls Cleanup and then Dispose on the wrapper if one exists. The field is not reset
        /// here.
        /// </summary>
        public void Dispose()
        {
            if (mSoftingWrapper != null)
            {
                mSoftingWrapper.Cleanup();
                mSoftingWrapper.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the wrapper from configuration, retrying once, then opens a DPV1 connection.
        /// The request is stored first so ReconnectDriver can repeat it later. A non-DPV1 request
        /// that gets past configuration returns null.
        /// </summary>
        public DriverConnectResponse Connect(DriverConnectRequest connectRequest)
        {
            DriverConnectResponse responseToReturn = null;

            // Keep connect request for future reconnect purpose
            mConnectRequest = connectRequest;

            // check the driver
            string dummyMessage;
            string dummyErrorCode;
            // A wrapper left over from an earlier connect is cleaned up and dropped, so
            // ConfigureSoftingDriver always starts from a fresh instance.
            if ((CheckDriver(out dummyErrorCode, out dummyMessage)) && (mSoftingWrapper != null)) {
                mSoftingWrapper.Cleanup();
                mSoftingWrapper.Dispose();
                mSoftingWrapper = null;
            }

            // Configuration is attempted at most twice. A wrapper exception records an error
            // response and loops again. A success clears that response and breaks, so only the
            // last attempt's outcome counts. Other exceptions, such as the DriverException for
            // missing configuration, are not caught and leave Connect.
            const int MAX_TRY = 2;
            for (int i = 0; i < MAX_TRY; i++)
            {
                try
                {
                    ConfigureSoftingDriver(mDriverInfo);
                    responseToReturn = null;
                }
                catch (SoftingWrapperAbortException ae)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", ae.ErrorCode), ae.Message);
                    continue;
                }
                catch (SoftingWrapperException e)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", e.ErrorCode), e.Message);
                    continue;
                }
                break;
            }

            // Non-null here only when both attempts failed; the second attempt's error is
            // returned.
            if (responseToReturn != null)
            {
                return responseToReturn;
            }

            string errorCode;
            string errorMessage;
            // ConfigureSoftingDriver can return without creating a wrapper when the library is
            // unavailable or no board is listed. This check turns that case into error "0100".
            if (!CheckDriver(out errorCode, out errorMessage))
            {
                return new Dpv1DriverConnectResponse(errorCode, errorMessage);
            }

            // Only DPV1 requests are connected. For any other type, responseToReturn stays null
            // and is returned as is.
            if (connectRequest is Dpv1DriverConnectRequest)
            {

                Dpv1DriverConnectRequest dpv1ConnectRequest = connectRequest as Dpv1DriverConnectRequest;
                byte srcApi = 0;
                byte srcScl = 0;
                // new IntPtr() is IntPtr.Zero, so an address part that is absent is passed as a
                // null pointer. Freeing it in the finally block is a no-op.
                IntPtr srcNetworkMacAddr = new IntPtr();
                byte destApi = 0;
                byte destScl = 0;
                IntPtr destNetworkMacAddr = new IntPtr();

                if (dpv1ConnectRequest.SrcNetworkAddress != null)
                {
                    if (dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress != null)
                    {
                        // The managed MAC bytes are copied into unmanaged memory of the same
                        // length so the wrapper can take a pointer. The finally block below
                        // releases it.
                        srcNetworkMacAddr = Marshal.AllocHGlobal(dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress.Length);
                        Marshal.Copy(dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress, 0, srcNetworkMacAddr, dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress.Length);
                    }
                    srcApi = dpv1ConnectRequest.SrcNetworkAddress.Api;
                    srcScl = dpv1ConnectRequest.SrcNetworkAddress.Scl;
                }
                if (dpv1ConnectRequest.DestNetworkAddress != null)
                {
                    if (dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress != null)
                    {
                        destNetworkMacAddr = Marshal.AllocHGlobal(dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress.Length);
                        Marshal.Copy(dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress, 0, destNetworkMacAddr, dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress.Length);
                    }
                    destApi = dpv1ConnectRequest.DestNetworkAddress.Api;
                    destScl = dpv1ConnectRequest.DestNetworkAddress.Scl;
                }

                try
                {
                    // DeviceAddress is parsed as decimal text and narrowed to a byte. For example,
                    // "5" becomes 5, while "300" makes Convert.ToByte throw OverflowException,
                    // which none of these catch blocks handles.
                    SoftingConnectResponse connectResponse = mSoftingWrapper.Connect(Convert.ToByte(int.Parse(dpv1ConnectRequest.DeviceAddress)), srcApi, srcScl, srcNetworkMacAddr, destApi, destScl, destNetworkMacAddr);

                    // The connect result gives MAC addresses as an unmanaged pointer plus a
                    // length. A length of zero or less yields an empty array instead of a copy.
                    byte[] destNetworkMacAddress = new byte[0];
                    if (connectResponse.destNetMacAddrDataLen > 0)
                    {
                        destNetworkMacAddress = new byte[connectResponse.destNetMacAddrDataLen];
                        Marshal.Copy(connectResponse.destNetMacAddr, destNetworkMacAddress, 0, connectResponse.destNetMacAddrDataLen);
                    }
                    ProfibusDriverNetworkAddress destNetAddr = new ProfibusDriverNetworkAddress(connectResponse.destApi, connectResponse.destScl, destNetworkMacAddress);

                    byte[] srcNetworkMacAddress = new byte[0];
                    if (connectResponse.srcNetMacAddrDataLen > 0)
                    {
                        srcNetworkMacAddress = new byte[connectResponse.srcNetMacAddrDataLen];
                        Marshal.Copy(connectResponse.srcNetMacAddr, srcNetworkMacAddress, 0, connectResponse.srcNetMacAddrDataLen);
                    }
                    ProfibusDriverNetworkAddress srcNetAddr = new ProfibusDriverNetworkAddress(connectResponse.srcApi, connectResponse.srcScl, srcNetworkMacAddress);

                    // The response takes Api and DeviceAddress from the request, not from the
                    // wrapper, and the maximum data length from the wrapper's connect result.
                    Dpv1DriverConnectResponse driverConnectResponse = new Dpv1DriverConnectResponse(dpv1ConnectRequest.Api, Byte.Parse(dpv1ConnectRequest.DeviceAddress), connectResponse.maxDataLen);
                    driverConnectResponse.DestNetworkAddress = destNetAddr;
                    driverConnectResponse.SrcNetworkAddress = srcNetAddr;

                    responseToReturn = driverConnectResponse;
                    // Set only on success, so a failed connect leaves any earlier address in place
                    // for later transactions.
                    mDeviceAddress = dpv1ConnectRequest.DeviceAddress;
                }
                catch (SoftingWrapperAbortException ae)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", ae.ErrorCode), ae.Message);
                    // An abort-type error also releases the wrapper and raises
                    // AbortRequestedEvent. A plain SoftingWrapperException below keeps the wrapper
                    // and only reports the error.
                    OnAbortRequested(string.Format("{0}", ae.ErrorCode), ae.Message);
                }
                catch (SoftingWrapperException e)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", e.ErrorCode), e.Message);
                }
                finally
                {
                    // Runs on success and on failure, so both unmanaged MAC buffers are always
                    // released, including when an exception escapes uncaught.
                    Marshal.FreeHGlobal(srcNetworkMacAddr);
                    Marshal.FreeHGlobal(destNetworkMacAddr);
                }
            }

            // This is the success response, an error response from the catch blocks, or null for a
            // non-DPV1 request.
            return responseToReturn;
        }

        /// <summary>
        /// Disconnects, cleans up and disposes the wrapper, then clears the connection flag. With
        /// no wrapper it returns a default response and does nothing else.
        /// </summary>
        public DriverDisconnectResponse Disconnect()
        {
            DriverDisconnectResponse disconnectResponse = new DriverDisconnectResponse();

            try
            {
                if (mSoftingWrapper != null)
                {
                    // If Disconnect or Cleanup throws, the remaining steps are skipped and the
                    // field keeps the wrapper, unless the abort handler clears it.
                    mSoftingWrapper.Disconnect();
                    mSoftingWrapper.Cleanup();
                    mSoftingWrapper.Dispose();
                    mSoftingWrapper = null;
                    mHasConnection = false;
                }
            }
            catch (SoftingWrapperAbortException ae)
            {
                disconnectResponse = new DriverDisconnectResponse(string.Format("{0}", ae.ErrorCode), ae.Message);
                OnAbortRequested(string.Format("{0}", ae.ErrorCode), ae.Message);
            }
            catch (SoftingWrapperException e)
            {
                disconnectResponse = new DriverDisconnectResponse(string.Format("{0}", e.ErrorCode), e.Message);
            }

            return disconnectResponse;
        }

        /// <summary>
        /// Ignores the request argument and does the same as the parameterless overload.
        /// </summary>
        public DriverDisconnectResponse Disconnect(DriverDisconnectRequest request)
        {
            return Disconnect();
        }

        /// <summary>
        /// Sends the request to the read or write helper by its runtime type. A missing wrapper
        /// gives error "0100", and any other request type gives error "7".
        /// </summary>
        public DriverTransactionResponse PerformTransaction(DriverTransactionRequest transactionRequest)
        {
            DriverTransactionResponse transactionResponse = null;

            string errorCode;
            string errorMessage;
            // Only checks that a wrapper exists; it does not check that Connect set a device
            // address.
            if (!CheckDriver(out errorCode, out errorMessage))
            {
                transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, errorCode, errorMessage);
                return transactionResponse;
            }

            if (transactionRequest is ProfibusDriverReadTransactionRequest)
            {
                transactionResponse = SendTransactionReadRequest(transactionRequest as ProfibusDriverReadTransactionRequest);
            }
            else if (transactionRequest is ProfibusDriverWriteTransactionRequest)
            {
                transactionResponse = SendTransactionWriteRequest(transactionRequest as ProfibusDriverWriteTransactionRequest);
            }
            else
            {
                // Code "7" marks a request type that is neither a PROFIBUS read nor a PROFIBUS
                // write.
                errorCode = "7";
                errorMessage = "Not supported request type";
                transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, errorCode, errorMessage);
            }

            return transactionResponse;
        }

        /// <summary>
        /// Reads the record at the request's slot and index from the stored device. On success the
        /// wrapper's data array goes into the response with empty error fields; on a wrapper error
        /// the data is null. A null request returns null.
        /// </summary>
        private DriverTransactionResponse SendTransactionReadRequest(ProfibusDriverReadTransactionRequest transactionRequest)
        {
            DriverTransactionResponse transactionResponse = null;
            if (transactionRequest != null)
            {
                try
                {
                    // mDeviceAddress is parsed again on every call. If no connect ever succeeded
                    // it is null, and int.Parse throws outside these catch blocks.
                    SoftingReadData returnData = mSoftingWrapper.SendReadRequest(Convert.ToByte(int.Parse(mDeviceAddress)), transactionRequest.Index, transactionRequest.Slot);
                    transactionResponse = new DriverTransactionResponse(returnData.data, transactionRequest.RequestId, string.Empty, string.Empty);
                }
                catch (SoftingWrapperAbortException ae)
                {
                    transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", ae.ErrorCode), ae.Message);
                    OnAbortRequested(string.Format("{0}", ae.ErrorCode), ae.Message);
                }
                catch (SoftingWrapperException e)
                {
                    transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", e.ErrorCode), e.Message);
                }
            }
            return transactionResponse;
        }

        /// <summary>
        /// Copies the payload to unmanaged memory and writes it to the stored device's slot and
        /// index. One specific abort code causes a reconnect and one retry of the same buffer. A
        /// null request returns null.
        /// </summary>
        private DriverTransactionResponse SendTransactionWriteRequest(ProfibusDriverWriteTransactionRequest transactionRequest)
        {
            DriverTransactionResponse transactionResponse = null;
            if (transactionRequest != null)
            {
                // The payload length is narrowed to short and used both for the allocation and as
                // the length passed to the wrapper. It only equals the array length while that
                // length is at most 32767.
                short bufLen = (short)transactionRequest.RequestByte.Length;
                IntPtr sendDataBuf = Marshal.AllocHGlobal(bufLen);

                try
                {
                    // This copy is inside the try block so that the finally block frees the buffer
                    // even if copying fails.
                    Marshal.Copy(transactionRequest.RequestByte, 0, sendDataBuf, bufLen);
                    mSoftingWrapper.SendWriteRequest(Convert.ToByte(int.Parse(mDeviceAddress)), transactionRequest.Index, transactionRequest.Slot, sendDataBuf, bufLen);
                    transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Empty, string.Empty);
                }
                catch (SoftingWrapperAbortException ae)
                {
                    // Only error code 239 is retried. This path does not call OnAbortRequested for
                    // the first error, so the wrapper is kept for the reconnect.
                    if (ae.ErrorCode == 239)
                    {   // reconnect and retry once if the error is 239
                        try
                        {
                            // Reconnects using the stored connect request on the current wrapper,
                            // without configuring it again. A non-empty ErrorCode in the result
                            // ends the attempt and is reported as the transaction's error.
                            DriverConnectResponse reconnectResponse = ReconnectDriver();
                            if (reconnectResponse.ErrorCode != string.Empty)
                            {
                                transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, reconnectResponse.ErrorCode, reconnectResponse.ErrorMessage);
                                return transactionResponse;
                            }
                            // The retry sends the same unmanaged buffer, which is still allocated
                            // because the outer finally block has not run yet.
                            mSoftingWrapper.SendWriteRequest(Convert.ToByte(int.Parse(mDeviceAddress)), transactionRequest.Index, transactionRequest.Slot, sendDataBuf, bufLen);
                            transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Empty, string.Empty);
                            return transactionResponse;
                        }
                        catch (SoftingWrapperAbortException ae2)
                        {
                            // After a second abort, another reconnect is attempted and its result
                            // is ignored. The error reported is the second abort's, not the
                            // reconnect's.
                            ReconnectDriver();
                            transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", ae2.ErrorCode), ae2.Message);
                            return transactionResponse;
                        }
                        catch (SoftingWrapperException e2)
                        {
                            transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", e2.ErrorCode), e2.Message);
                            return transactionResponse;
                        }
                    }
                    // Any abort code other than 239 is reported and then tears down the wrapper
                    // through OnAbortRequested.
                    transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", ae.ErrorCode), ae.Message);
                    OnAbortRequested(string.Format("{0}", ae.ErrorCode), ae.Message);
                }
                catch (SoftingWrapperException e)
                {
                    transactionResponse = new DriverTransactionResponse(null, transactionRequest.RequestId, string.Format("{0}", e.ErrorCode), e.Message);
                }
                finally
                {
                    // The returns inside the retry branch also pass through here, so the buffer is
                    // freed on every path.
                    Marshal.FreeHGlobal(sendDataBuf);
                }
            }
            return transactionResponse;
        }

        /// <summary>
        /// Releases the wrapper before raising the event, so handlers already see HasConnection as
        /// false. Later calls then fail CheckDriver with "0100" until Connect builds a new wrapper.
        /// </summary>
        private void OnAbortRequested(string errorCode, string errorMessage)
        {
            if (mSoftingWrapper != null)
            {
                mSoftingWrapper.Cleanup();
                mSoftingWrapper.Dispose();
                mSoftingWrapper = null;
                mHasConnection = false;
            }
            // The event is raised even when no wrapper was present.
            if (AbortRequestedEvent != null)
            {
                AbortRequestedEvent(errorCode, errorMessage);
            }
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Fallback configuration from a DataContract XML file named Welbetor.SoftingDriver.config
        /// next to this assembly. Returns null if the file is missing or cannot be deserialized.
        /// </summary>
        private SoftingDriverInfo GetDefaultDriverInfo()
        {
            SoftingDriverInfo ret = null;
            string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Welbetor.SoftingDriver.config");
            if (File.Exists(configPath))
            {
                string configText = File.ReadAllText(configPath);
                // The file text is re-encoded with the system default encoding before
                // deserializing, so the bytes the serializer reads are in that encoding.
                MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(configText));

                List<Type> knownTypes = new List<Type> { typeof(SoftingDriverInfo), typeof(DriverInfo) };
                DataContractSerializer serializer = new DataContractSerializer(typeof(SoftingDriverInfo), knownTypes);
                try
                {
                    // Any deserialization error is swallowed and leaves ret as null, so the caller
                    // sees "no configuration" instead of an exception.
                    ret = (SoftingDriverInfo)serializer.ReadObject(stream);
                }
                catch { /* Ignore exception */ }
                stream.Close();
            }
            return ret;
        }

        /// <summary>
        /// Parses the product's key=value settings file into a SoftingDriverInfo. Returns null only
        /// when the file is not found; fields without a line keep their default values.
        /// </summary>
        private SoftingDriverInfo GetDriverInfo()
        {
            SoftingDriverInfo ret = null;
            // Returns null when the registry lookup fails, and File.Exists(null) is false, so the
            // method then returns null.
            string configPath = GetSoftingConfigPathFromProduct();
            if (File.Exists(configPath))
            {
                ret = new SoftingDriverInfo();
                string[] lines = File.ReadAllLines(configPath);
                foreach (string line in lines)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Splitting on '=' must give exactly two parts. "a=b=c" gives three and is
                        // skipped, and a line with no '=' gives one and is skipped as well.
                        string[] data = line.Split('=');
                        if ((data != null) && (data.GetLength(0) == 2))
                        {
                            // An empty value such as "baudrate=" counts as 0. A non-numeric value
                            // makes int.Parse throw, and ConfigureSoftingDriver catches that and
                            // falls back to the default file.
                            if (string.IsNullOrEmpty(data[1]))
                            {
                                data[1] = "0";
                            }
                            // Keys are matched exactly and case-sensitively; unknown keys are
                            // ignored. "BoardNo=1" is not recognized, while "boardno=1" sets
                            // BoardNo to 1.
                            switch (data[0])
                            {
                                case "boardno":
                                    ret.BoardNo = int.Parse(data[1]);
                                    break;
                                case "stationaddress":
                                    ret.StationAddress = int.Parse(data[1]);
                                    break;
                                case "baudrate":
                                    ret.BaudrateIndex = int.Parse(data[1]);
                                    break;
                                case "highaddr":
                                    ret.HighestStationAddress = int.Parse(data[1]);
                                    break;
                                case "maxretries":
                                    ret.MaxRetries = int.Parse(data[1]);
                                    break;
                                case "gapupdate":
                                    ret.GapUpdateFactor = int.Parse(data[1]);
                                    break;
                                case "slottime":
                                    ret.SlotTime = int.Parse(data[1]);
                                    break;
                                case "quiettime":
                                    ret.QuietTime = int.Parse(data[1]);
                                    break;
                                case "trtime":
                                    ret.TargetRotationTime = int.Parse(data[1]);
                                    break;
                                case "setuptime":
                                    ret.SetupTime = int.Parse(data[1]);
                                    break;
                                case "mindelay":
                                    ret.MinStationDelay = int.Parse(data[1]);
                                    break;
                                case "maxdelay":
                                    ret.MaxStationDelay = int.Parse(data[1]);
                                    break;
                                case "data_buffer_length":
                                    ret.CnfDataBufferLength = int.Parse(data[1]);
                                    break;
                                case "dp.max_number_slaves":
                                    ret.CnfMaxNumberSlaves = int.Parse(data[1]);
                                    break;
                                case "dp.max_slave_output_len":
                                    ret.CnfMaxSlaveOutputLength = int.Parse(data[1]);
                                    break;
                                case "dp.max_slave_input_len":
                                    ret.CnfMaxSlaveInputLength = int.Parse(data[1]);
                                    break;
                                case "dp.max_slave_diag_len":
                                    ret.CnfMaxSlaveDiagLength = int.Parse(data[1]);
                                    break;
                                case "dp.max_slave_diag_entries":
                                    ret.CnfMaxSlaveDiagEntries = int.Parse(data[1]);
                                    break;
                                case "dp.max_bus_para_len":
                                    ret.CnfMaxBusParamLength = int.Parse(data[1]);
                                    break;
                                case "dp.max_slave_para_len":
                                    ret.CnfMaxSlaveParamLength = int.Parse(data[1]);
                                    break;
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds the settings file path from the TOP value under HKLM\SOFTWARE\WELBETOR\FM\Common.
        /// Any failure returns null, including a missing key, which makes OpenSubKey return null so
        /// the dereference throws.
        /// </summary>
        private string GetSoftingConfigPathFromProduct()
        {
            string keyPath = @"SOFTWARE\WELBETOR\FM\Common";
            RegistryKey currentMachine = Registry.LocalMachine;
            RegistryKey key = null;
            try
            { 
                key = currentMachine.OpenSubKey(keyPath);
                // If TOP were "C:\P", the path would be "C:\P\Config\PROFIBUS\CommConfig.dat".
                string configPath = string.Format(@"{0}\Config\PROFIBUS\CommConfig.dat", key.GetValue("TOP").ToString());
                return configPath;
            }
            catch (Exception)
            {
                // A missing key or value, or a registry access error, all end up here as a null
                // path.
                return null;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
                if (currentMachine != null)
                {
                    currentMachine.Close();
                }
            }
        }

        /// <summary>
        /// Chooses the configuration, creates a wrapper, applies every setting to it and runs
        /// Setup. If the library is unavailable or no board number is returned, it exits without
        /// creating a wrapper or throwing.
        /// </summary>
        private void ConfigureSoftingDriver(DriverInfo driverInfo)
        {
            // Init's settings are used only when they are a SoftingDriverInfo; a null or different
            // DriverInfo leaves configData null.
            SoftingDriverInfo configData = driverInfo as SoftingDriverInfo;

            if (configData == null)
            {
                try
                {
                    // The product settings file is tried first and the XML file next to the
                    // assembly second. A parse exception from the settings file also falls through
                    // to the XML file.
                    configData = GetDriverInfo() ?? GetDefaultDriverInfo();
                }
                catch
                {
                    configData = GetDefaultDriverInfo();
                }//end catch
            }
            // With no usable source, this throws DriverException, which Connect does not catch.
            if (configData == null)
            {
                throw (new DriverException("Error on reading softing driver configuration"));
            }

            // The board list is only checked for being non-empty; BoardNo from the configuration
            // is passed on as is and not checked against the list.
            if (SoftingApiWrapper.IsAvailable())
            {
                List<int> boardNumbers = SoftingApiWrapper.GetBoardNumberList();
                if ((boardNumbers != null) && (boardNumbers.Count > 0))
                {
                    mSoftingWrapper = new SoftingApiWrapper();
                    // All timeouts, bus parameters and user parameters are handed to the wrapper
                    // before Setup is called.
                    mSoftingWrapper.SetTimeout(configData.ReadTimeout, configData.WriteTimeout);

                    mSoftingWrapper.SetStationAddress(configData.StationAddress);
                    mSoftingWrapper.SetBoardNo(configData.BoardNo);
                    mSoftingWrapper.SetBaudRateIndex(configData.BaudrateIndex, configData.IsSetDefaultBusParameter);
                    mSoftingWrapper.SetHighestStationAddress(configData.HighestStationAddress);
                    mSoftingWrapper.SetMaxRetryLimit(configData.MaxRetries);
                    mSoftingWrapper.SetGapUpdateFactor(configData.GapUpdateFactor);
                    mSoftingWrapper.SetSlotTime(configData.SlotTime);
                    mSoftingWrapper.SetQuietTime(configData.QuietTime);
                    mSoftingWrapper.SetTargetRotationTime(configData.TargetRotationTime);
                    mSoftingWrapper.SetSetupTime(configData.SetupTime);
                    mSoftingWrapper.SetMinStationDelay(configData.MinStationDelay);
                    mSoftingWrapper.SetMaxStationDelay(configData.MaxStationDelay);

                    // User parameter
                    mSoftingWrapper.SetCnfDataBufferLength((ushort)configData.CnfDataBufferLength);
                    // These explicit narrowing casts keep only the low bits in an unchecked
                    // context, so a configured 300 would reach the wrapper as 44.
                    mSoftingWrapper.SetCnfMaxNumberSlaves((byte)configData.CnfMaxNumberSlaves);
                    mSoftingWrapper.SetCnfMaxSlaveOutputLen((byte)configData.CnfMaxSlaveOutputLength);
                    mSoftingWrapper.SetCnfMaxSlaveInputLen((byte)configData.CnfMaxSlaveInputLength);
                    mSoftingWrapper.SetCnfMaxSlaveDiagLen((byte)configData.CnfMaxSlaveDiagLength);
                    mSoftingWrapper.SetCnfMaxSlaveDiagEntries((ushort)configData.CnfMaxSlaveDiagEntries);
                    mSoftingWrapper.SetCnfMaxBusParaLen((ushort)configData.CnfMaxBusParamLength);
                    mSoftingWrapper.SetCnfMaxSlaveParaLen((ushort)configData.CnfMaxSlaveParamLength);

                    try
                    {
                        // Setup is the step that can fail with a wrapper exception here. The catch
                        // below discards the half-built wrapper so CheckDriver still reports it as
                        // missing, and rethrows so Connect can retry.
                        mSoftingWrapper.Setup();
                    }
                    catch (SoftingWrapperException)
                    {
                        // GC.SuppressFinalize after Dispose stops the finalizer from running again
                        // on the discarded instance.
                        mSoftingWrapper.Dispose();
                        GC.SuppressFinalize(mSoftingWrapper);
                        mSoftingWrapper = null;
                        throw;
                    }
                    // The connection flag is set only after Setup succeeds.
                    mHasConnection = true;
                }
            }
        }

        /// <summary>
        /// Reports "0100" when no wrapper exists, and empty code and message otherwise. Callers use
        /// it as the only readiness check before touching mSoftingWrapper.
        /// </summary>
        private bool CheckDriver(out string errorCode, out string errorMessage)
        {
            if (mSoftingWrapper == null)
            {
                errorCode = "0100";
                errorMessage = "Failed to initialize Softing driver reference!";
                return false;
            }
            else
            {
                errorCode = "";
                errorMessage = "";
                return true;
            }
        }

        /// <summary>
        /// Repeats the stored connect request on the existing wrapper and refreshes mDeviceAddress.
        /// It does not rebuild or reconfigure the wrapper.
        /// </summary>
        private DriverConnectResponse ReconnectDriver()
        {
            DriverConnectResponse responseToReturn = null;

            string errorMessage;
            string errorCode;
            // A failed check fills responseToReturn, and the DPV1 block below can then replace it.
            if (!CheckDriver(out errorCode, out errorMessage))
            {
                responseToReturn = new DriverConnectResponse(errorCode, errorMessage);
            }

            // When the stored request is not DPV1, or Connect was never called, the result is the
            // CheckDriver response or null.
            if (mConnectRequest is Dpv1DriverConnectRequest)
            {

                Dpv1DriverConnectRequest dpv1ConnectRequest = mConnectRequest as Dpv1DriverConnectRequest;
                byte srcApi = 0;
                byte srcScl = 0;
                IntPtr srcNetworkMacAddr = new IntPtr();
                byte destApi = 0;
                byte destScl = 0;
                IntPtr destNetworkMacAddr = new IntPtr();

                if (dpv1ConnectRequest.SrcNetworkAddress != null)
                {
                    if (dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress != null)
                    {
                        srcNetworkMacAddr = Marshal.AllocHGlobal(dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress.Length);
                        Marshal.Copy(dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress, 0, srcNetworkMacAddr, dpv1ConnectRequest.SrcNetworkAddress.NetworkMacAddress.Length);
                    }
                    srcApi = dpv1ConnectRequest.SrcNetworkAddress.Api;
                    srcScl = dpv1ConnectRequest.SrcNetworkAddress.Scl;
                }
                if (dpv1ConnectRequest.DestNetworkAddress != null)
                {
                    if (dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress != null)
                    {
                        destNetworkMacAddr = Marshal.AllocHGlobal(dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress.Length);
                        Marshal.Copy(dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress, 0, destNetworkMacAddr, dpv1ConnectRequest.DestNetworkAddress.NetworkMacAddress.Length);
                    }
                    destApi = dpv1ConnectRequest.DestNetworkAddress.Api;
                    destScl = dpv1ConnectRequest.DestNetworkAddress.Scl;
                }

                try
                {
                    // The same marshalling and narrowing as Connect apply. An abort-type error
                    // here also releases the wrapper through OnAbortRequested.
                    SoftingConnectResponse connectResponse = mSoftingWrapper.Connect(Convert.ToByte(int.Parse(dpv1ConnectRequest.DeviceAddress)), srcApi, srcScl, srcNetworkMacAddr, destApi, destScl, destNetworkMacAddr);

                    byte[] destNetworkMacAddress = new byte[0];
                    if (connectResponse.destNetMacAddrDataLen > 0)
                    {
                        destNetworkMacAddress = new byte[connectResponse.destNetMacAddrDataLen];
                        Marshal.Copy(connectResponse.destNetMacAddr, destNetworkMacAddress, 0, connectResponse.destNetMacAddrDataLen);
                    }
                    ProfibusDriverNetworkAddress destNetAddr = new ProfibusDriverNetworkAddress(connectResponse.destApi, connectResponse.destScl, destNetworkMacAddress);

                    byte[] srcNetworkMacAddress = new byte[0];
                    if (connectResponse.srcNetMacAddrDataLen > 0)
                    {
                        srcNetworkMacAddress = new byte[connectResponse.srcNetMacAddrDataLen];
                        Marshal.Copy(connectResponse.srcNetMacAddr, srcNetworkMacAddress, 0, connectResponse.srcNetMacAddrDataLen);
                    }
                    ProfibusDriverNetworkAddress srcNetAddr = new ProfibusDriverNetworkAddress(connectResponse.srcApi, connectResponse.srcScl, srcNetworkMacAddress);

                    Dpv1DriverConnectResponse driverConnectResponse = new Dpv1DriverConnectResponse(dpv1ConnectRequest.Api, Byte.Parse(dpv1ConnectRequest.DeviceAddress), connectResponse.maxDataLen);
                    driverConnectResponse.DestNetworkAddress = destNetAddr;
                    driverConnectResponse.SrcNetworkAddress = srcNetAddr;

                    responseToReturn = driverConnectResponse;
                    // The address is refreshed only on success, so the write retry sends to the
                    // device address that the reconnect just confirmed.
                    mDeviceAddress = dpv1ConnectRequest.DeviceAddress;
                }
                catch (SoftingWrapperAbortException ae)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", ae.ErrorCode), ae.Message);
                    OnAbortRequested(string.Format("{0}", ae.ErrorCode), ae.Message);
                }
                catch (SoftingWrapperException e)
                {
                    responseToReturn = new Dpv1DriverConnectResponse(string.Format("{0}", e.ErrorCode), e.Message);
                }
                finally
                {
                    Marshal.FreeHGlobal(srcNetworkMacAddr);
                    Marshal.FreeHGlobal(destNetworkMacAddr);
                }
            }

            // The write path reads ErrorCode from this result to decide whether to retry.
            return responseToReturn;
        }
        #endregion
    }	// end of class SoftingProfiUsbDriver
}	// end of namespace Welbetor.Softing.ProfiUsb.Driver
