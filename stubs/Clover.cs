// Stand-in for Clover's remote-pay SDK and its device, which are not served here. It holds only
// the members Gateway.Clover calls or overrides, opens no connection, and tells the listeners it
// was given of connect/ready, status and disconnect.
using System;
using System.Collections.Generic;
using com.clover.remotepay.transport;

namespace com.clover.remotepay.transport
{
    public class MerchantInfo
    {
    }

    public class CloverDeviceErrorEvent
    {
    }

    public static class CloverConnectorFactory
    {
        public static sdk.ICloverConnector CreateWebSocketConnector(string endpoint, string remoteApplicationId, string posName, string serialNumber,
            string pairingAuthToken, object onPairingCode, object onPairingSuccess, object onPairingState, bool logging)
        {
            // Every argument, including the pairing callbacks, is ignored here, so no pairing ever
            // happens. The SDK's websocket connector uses them to pair with the device at the
            // endpoint.
            return new sdk.CloverConnector();
        }
    }
}

namespace com.clover.remotepay.sdk
{
    public interface ICloverConnector : IDisposable
    {
        void AddCloverConnectorListener(DefaultCloverConnectorListener listener);
        void RemoveCloverConnectorListener(DefaultCloverConnectorListener listener);
        void InitializeConnection();
        void RetrieveDeviceStatus(RetrieveDeviceStatusRequest request);
    }

    internal class CloverConnector : ICloverConnector
    {
        private readonly List<DefaultCloverConnectorListener> listeners = new List<DefaultCloverConnectorListener>();

        public void AddCloverConnectorListener(DefaultCloverConnectorListener listener) { listeners.Add(listener); }

        public void RemoveCloverConnectorListener(DefaultCloverConnectorListener listener) { listeners.Remove(listener); }

        public void InitializeConnection()
        {
            foreach (var l in listeners.ToArray()) l.OnDeviceConnected();
            foreach (var l in listeners.ToArray()) l.OnDeviceReady(new MerchantInfo());
        }

        public void RetrieveDeviceStatus(RetrieveDeviceStatusRequest request)
        {
            // This stub answers success at once, on the caller's thread, without asking any
            // device. The SDK sends the request to the device and reports its actual status.
            var res = new RetrieveDeviceStatusResponse { Success = true, Result = ResponseCode.SUCCESS };
            foreach (var l in listeners.ToArray()) l.OnRetrieveDeviceStatusResponse(res);
        }

        public void Dispose()
        {
            foreach (var l in listeners.ToArray()) l.OnDeviceDisconnected();
            listeners.Clear();
        }
    }

    public class DefaultCloverConnectorListener
    {
        public DefaultCloverConnectorListener(ICloverConnector connector)
        {
        }

        public virtual void OnDeviceReady(MerchantInfo merchantInfo) { }
        public virtual void OnDeviceConnected() { }
        public virtual void OnDeviceDisconnected() { }
        public virtual void OnDeviceError(CloverDeviceErrorEvent deviceErrorEvent) { }
        public virtual void OnRetrieveDeviceStatusResponse(RetrieveDeviceStatusResponse response) { }
        public virtual void OnSaleResponse(SaleResponse response) { }
        public virtual void OnAuthResponse(AuthResponse response) { }
        public virtual void OnConfirmPaymentRequest(ConfirmPaymentRequest request) { }
        public virtual void OnTipAdjustAuthResponse(TipAdjustAuthResponse response) { }
        public virtual void OnVoidPaymentResponse(VoidPaymentResponse response) { }
        public virtual void OnManualRefundResponse(ManualRefundResponse response) { }
        public virtual void OnCloseoutResponse(CloseoutResponse response) { }
        public virtual void OnPrintJobStatusResponse(PrintJobStatusResponse response) { }
    }

    public enum ResponseCode { SUCCESS, FAIL }

    public class BaseResponse
    {
        public bool Success { get; set; }
        public ResponseCode Result { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
    }

    public class PaymentResponse : BaseResponse { }
    public class SaleResponse : PaymentResponse { }
    public class AuthResponse : PaymentResponse { }
    public class TipAdjustAuthResponse : BaseResponse { }
    public class VoidPaymentResponse : BaseResponse { }
    public class ManualRefundResponse : BaseResponse { }
    public class CloseoutResponse : BaseResponse { }
    public class PrintJobStatusResponse : BaseResponse { }
    public class RetrieveDeviceStatusResponse : BaseResponse { }
    public class RetrieveDeviceStatusRequest { }
    public class ConfirmPaymentRequest { }
}
