/*
 * Declares the contract a communication driver fulfils. A caller calls Init with its settings,
 * opens a link with Connect, exchanges data with PerformTransaction and closes it with either
 * Disconnect overload. HasConnection reports whether a link is open, and AbortRequestedEvent
 * passes an error code and message to the user when the driver requests an abort.
 */
using Welbetor.CommDriver.DataTypes;

namespace Welbetor.CommDriver.Interface
{
    public delegate void AbortRequestedEventHandler(string errorCode, string errorMessage);

    public interface ICommDriver
    {
        bool HasConnection { get; }
        CommDriverType DriverType { get; }
        event AbortRequestedEventHandler AbortRequestedEvent;

        void Init(DriverInfo driverInfo);
        DriverConnectResponse Connect(DriverConnectRequest connectRequest);
        DriverDisconnectResponse Disconnect();
        DriverDisconnectResponse Disconnect(DriverDisconnectRequest request);
        DriverTransactionResponse PerformTransaction(DriverTransactionRequest transactionRequest);
    }
}
