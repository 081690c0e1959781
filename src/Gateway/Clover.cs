/*
 * Bridges string commands to a Clover payment device over a WebSocket connector and reports back
 * through a shared callback. Send dispatches on op: CONNECT replaces any existing connector and
 * listener with new ones and starts the connection, DISCONNECT tears them down, and STATUS asks
 * the connected device for its status. The connector and listener live in static fields, so all
 * callers share one connection. CONNECT and STATUS return without replying; every other path,
 * including a caught exception, ends with an empty reply tagged "gw_clover".
 */
using com.clover.remotepay.sdk;
using Newtonsoft.Json.Linq;
using Melsalio;
using System;

using com.clover.remotepay.transport;

namespace Gateway
{
    public static class Clover
    {
        /// <summary>
        /// Receiver for replies; it must be assigned before any Send call that reaches Callback,
        /// because Callback calls it directly.
        /// </summary>
        public static Callback callback;

        private static ICloverConnector conn;
        private static CloverListener listener;

        /// <summary>
        /// op is matched exactly and case-sensitively; a null op throws inside the try, is logged,
        /// and still produces an empty reply.
        /// </summary>
        public static void Send(string op, string args)
        {
            Console.WriteLine($"Clover.Send {op} {args}");

            try
            {
                if (op.Equals("CONNECT"))
                {
                    // Detaching and disposing the previous connector first stops the old listener
                    // from getting events once the new connection replaces it.
                    if (conn != null)
                    {
                        if (listener != null)
                        {
                            conn.RemoveCloverConnectorListener(listener);
                        }
                        conn.Dispose();
                    }

                    string host = "ws://192.168.0.29:12345/remote_pay";
                    string posId = "YOUR_REMOTE_APP_ID";
                    conn = CloverConnectorFactory.CreateWebSocketConnector(host, posId, "KioskPOS", "1", "", null, null, null, false);

                    listener = new CloverListener(conn);

                    conn.AddCloverConnectorListener(listener);

                    // Connection progress arrives later through listener events, so CONNECT
                    // returns without an immediate reply.
                    conn.InitializeConnection();

                    return;
                }

                // There is no return here. After teardown conn is null, so the STATUS check is
                // skipped and control falls through to the empty reply, which acknowledges the
                // disconnect.
                if (op.Equals("DISCONNECT"))
                {
                    if (conn != null)
                    {
                        if (listener != null)
                        {
                            conn.RemoveCloverConnectorListener(listener);
                            listener = null;
                        }
                        conn.Dispose();
                        conn = null;
                    }
                }

                if (conn != null)
                {
                    // The status answer arrives asynchronously in OnRetrieveDeviceStatusResponse,
                    // so this path returns without replying.
                    if (op.Equals("STATUS"))
                    {
                        conn.RetrieveDeviceStatus(new RetrieveDeviceStatusRequest());
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            // Reached for DISCONNECT, for unknown ops, for STATUS while disconnected, and after
            // any caught exception.
            Callback("");
        }

        private static void Callback(string args)
        {
            Console.WriteLine($"Clover.Callback {args}");
            callback.Callback("gw_clover", args);
        }

        private class CloverListener : DefaultCloverConnectorListener
        {
            public CloverListener(ICloverConnector conn) : base(conn)
            {
            }

            public override void OnDeviceReady(MerchantInfo mi)
            {
                base.OnDeviceReady(mi);
            }

            public override void OnDeviceConnected()
            {
                base.OnDeviceConnected();
            }


            public override void OnDeviceDisconnected()
            {
                base.OnDeviceDisconnected();
            }

            public override void OnDeviceError(CloverDeviceErrorEvent ev)
            {
                base.OnDeviceError(ev);
            }

            public override void OnRetrieveDeviceStatusResponse(RetrieveDeviceStatusResponse res)
            {
                base.OnRetrieveDeviceStatusResponse(res);
            }

            /// <summary>
            /// Flattens the fields common to all responses into a JSON object, with Result stored
            /// as its ToString text.
            /// </summary>
            JObject JOut(BaseResponse res)
            {
                JObject o = new JObject();
                o.Add("Success", res.Success);
                o.Add("Result", res.Result.ToString());
                o.Add("Reason", res.Reason);
                o.Add("Message", res.Message);
                return o;
            }

            /// <summary>
            /// Serializes a payment response with JOut and passes it to the outer Callback, which
            /// the nested class can call as a private static member of Clover.
            /// </summary>
            void OnPaymentResponse(PaymentResponse res)
            {
                Callback(JOut(res).ToString());
            }

            public override void OnSaleResponse(SaleResponse res)
            {
                base.OnSaleResponse(res);
            }

            public override void OnAuthResponse(AuthResponse res)
            {
                base.OnAuthResponse(res);
            }

            public override void OnConfirmPaymentRequest(ConfirmPaymentRequest req)
            {

            }

            public override void OnTipAdjustAuthResponse(TipAdjustAuthResponse res)
            {
                base.OnTipAdjustAuthResponse(res);
            }

            public override void OnVoidPaymentResponse(VoidPaymentResponse res)
            {
                base.OnVoidPaymentResponse(res);
            }

            public override void OnManualRefundResponse(ManualRefundResponse res)
            {
                base.OnManualRefundResponse(res);
            }

            public override void OnCloseoutResponse(CloseoutResponse res)
            {
                base.OnCloseoutResponse(res);
            }

            public override void OnPrintJobStatusResponse(PrintJobStatusResponse res)
            {
                
            }
        }
    }
}
