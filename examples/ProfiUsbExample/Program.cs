/*
 * Parses a device address, slot, index and hex payload from the command line, then drives one
 * SoftingProfiUsbDriver through Init, Connect, a write of the payload to that slot and index, a
 * read of the same record, and Disconnect. Each step prints the response's error code and message.
 * A transaction error does not stop the later steps.
 */
using System;
using Welbetor.CommDriver.DataTypes;
using Welbetor.Softing.ProfiUsb.Driver;

namespace ProfiUsbExample
{
    // Does the host's part: ProfiUsbExample <device address> <slot> <index> <hex bytes>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count prints the usage and exits with 2. Every other run that gets
            // past parsing returns 0, whatever error codes the responses carry.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: ProfiUsbExample <device address> <slot> <index> <hex bytes>");
                return 2;
            }
            byte slot = byte.Parse(args[1]);
            byte index = byte.Parse(args[2]);
            // Two hex digits make one byte, so "0A0B" gives two bytes, 0x0A and 0x0B. Integer
            // division drops an odd trailing digit, so "0A0B1" also gives two bytes. A non-hex
            // pair makes Convert.ToByte throw, and a slot or index above 255 makes byte.Parse
            // throw.
            byte[] bytes = new byte[args[3].Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(args[3].Substring(2 * i, 2), 16);
            }

            using (SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver())
            {
                driver.AbortRequestedEvent += (errorCode, errorMessage) => Console.WriteLine("abort requested: {0} {1}", errorCode, errorMessage);
                driver.Init(new SoftingDriverInfo());

                // The cast expects the driver to answer a DPV1 request with a
                // Dpv1DriverConnectResponse. Any other response type throws InvalidCastException
                // here.
                Dpv1DriverConnectResponse connectResponse = (Dpv1DriverConnectResponse)driver.Connect(new Dpv1DriverConnectRequest { DeviceAddress = args[0] });
                Console.WriteLine("connect: '{0}' '{1}', max data length {2}", connectResponse.ErrorCode, connectResponse.ErrorMessage, connectResponse.MaxDataLen);

                DriverTransactionResponse writeResponse = driver.PerformTransaction(new ProfibusDriverWriteTransactionRequest { RequestId = 1, Slot = slot, Index = index, RequestByte = bytes });
                Console.WriteLine("write: '{0}' '{1}'", writeResponse.ErrorCode, writeResponse.ErrorMessage);

                DriverTransactionResponse readResponse = driver.PerformTransaction(new ProfibusDriverReadTransactionRequest { RequestId = 2, Slot = slot, Index = index });
                // Data can be null, which prints as "none". Otherwise BitConverter.ToString prints
                // dash-separated pairs such as "0A-0B".
                Console.WriteLine("read: '{0}' '{1}', data {2}", readResponse.ErrorCode, readResponse.ErrorMessage, readResponse.Data == null ? "none" : BitConverter.ToString(readResponse.Data));

                DriverDisconnectResponse disconnectResponse = driver.Disconnect(new DriverDisconnectRequest());
                Console.WriteLine("disconnect: '{0}' '{1}'", disconnectResponse.ErrorCode, disconnectResponse.ErrorMessage);
            }
            return 0;
        }
    }
}
