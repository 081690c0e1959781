/*
 * Bridges operation-name requests to two payment terminal libraries and writes a daily text log.
 * Callers pass an operation name and an argument string to Datacap.Send or Pax.Send and get a
 * string back, usually JSON, with "" meaning failure or no result. Pax keeps its connection and
 * log settings in static fields that only the INIT operation fills; every later Pax call,
 * including the background batch close, reuses them, and before any INIT they are null.
 * ASYNC.BATCHCLOSE runs a batch close on a worker thread and stores its result in a shared field,
 * which ASYNC.RESULT later returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using System.Diagnostics;

using System.IO;
using System.Net.Sockets;

using System.Runtime;
using System.Runtime.InteropServices;

using Newtonsoft.Json.Linq;

namespace Gateway
{
    /// <summary>
    /// Appends one timestamped line per call to a per-day file under root/logs, creating the folder
    /// on demand.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Must be set by the caller; Pax also builds the POSLink log folder from it, so both
        /// loggers write into the same logs directory.
        /// </summary>
        public static string root;

        public static void log(string text)
        {
            // If root is null, C# string concatenation treats it as empty, so the folder becomes
            // "/logs".
            string dir = root + @"/logs";
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            DateTime now = DateTime.Now;
            // The file name carries the yyyyMMdd date, so each day gets a new gw.*.log file and
            // calls on the same day append to it.
            dir = dir + @"/gw." + now.ToString("yyyyMMdd") + @".log";
            using (System.IO.StreamWriter file = System.IO.File.AppendText(dir))
            {
                // Environment.NewLine sequences and tabs are stripped so a multi-line payload
                // stays one log line; only those exact sequences are removed, so a lone "\n" on
                // Windows would remain.
                file.WriteLine(now.ToString("MM-dd HH:mm:ss") + " " + text.Replace(System.Environment.NewLine, "").Replace("\t", ""));
            }
        }
    }

    public static class Datacap
    {
        /// <summary>
        /// Created on the first Send and reused afterwards; if creation throws, it stays null and
        /// the next call tries again.
        /// </summary>
        static DSIEMVXLib.DsiEMVX dsi = null;

        public static string Send(string op, string args)
        {
            try
            {
                if (dsi == null)
                {
                    // The COM class is looked up by CLSID at run time and instantiated through
                    // Activator.
                    Type type = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("F17CF553-1802-4450-92E1-469A0544FD63"));
                    dsi = (DSIEMVXLib.DsiEMVX)Activator.CreateInstance(type);
                }

                // Operation names match exactly and case-sensitively; any other name falls through
                // to the final "".
                if (op.Equals("GetDevicesInfo"))
                {
                    return dsi.GetDevicesInfo();
                }
                else if (op.Equals("ProcessTransaction"))
                {
                    // Both the request and the raw response are written to the daily log.
                    Log.log(args);
                    string result = dsi.ProcessTransaction(args);
                    Log.log(result);
                    return result;
                }
            }
            catch (Exception)
            {
            }

            // Reached for an unknown operation or when anything above throws, since the exception
            // is discarded.
            return "";
        }
    }

    public static class Pax
    {
        /// <summary>
        /// Base folder for saved credit signatures, separate from Log.root.
        /// </summary>
        public static string root = null;

        /// <summary>
        /// Filled only by INIT and shared by every PosLink built afterwards, including the one on
        /// the worker thread.
        /// </summary>
        private static POSLink.CommSetting comm = null;
        private static POSLink.LogManagement log = null;

        /// <summary>
        /// Written both by Send and by the worker thread; holds either the async marker or the JSON
        /// of the last background batch close.
        /// </summary>
        private static string async_Result = "";

        public static string Send(String op, String args)
        {
            try {
                // The argument string is parsed as a JSON object for every operation, so even
                // ASYNC.RESULT needs something like "{}"; invalid JSON throws and Send returns "".
                Newtonsoft.Json.Linq.JObject jargs = Newtonsoft.Json.Linq.JObject.Parse(args);
                Newtonsoft.Json.Linq.JObject jobj = new Newtonsoft.Json.Linq.JObject();

                // INIT replaces the shared settings with a new CommSetting, copying only the keys
                // present in args; absent keys keep whatever a fresh CommSetting holds.
                if (op.Equals("INIT"))
                {
                    comm = new POSLink.CommSetting();
                    if (jargs.GetValue("TimeOut") != null)
                    {
                        comm.TimeOut = jargs.Value<String>("TimeOut");
                    }
                    if (jargs.GetValue("CommType") != null)
                    {
                        comm.CommType = jargs.Value<String>("CommType");
                    }
                    if (jargs.GetValue("DestIP") != null)
                    {
                        comm.DestIP = jargs.Value<String>("DestIP");
                    }
                    if (jargs.GetValue("DestPort") != null)
                    {
                        comm.DestPort = jargs.Value<String>("DestPort");
                    }
                    if (jargs.GetValue("SerialPort") != null)
                    {
                        comm.SerialPort = jargs.Value<String>("SerialPort");
                    }

                    log = new POSLink.LogManagement();
                    log.LogFilePath = Gateway.Log.root + "/logs";
                }

                // Each call builds a new PosLink, but all of them share the static comm and log
                // objects.
                POSLink.PosLink link = new POSLink.PosLink();
                link.CommSetting = comm;
                link.LogManageMent = log;

                if (op.Equals("INIT"))
                {
                    POSLink.ManageRequest req = new POSLink.ManageRequest();
                    req.TransType = req.ParseTransType("INIT");
                    link.ManageRequest = req;
                    POSLink.ProcessTransResult trans = link.ProcessTrans();

                    // Code is always returned; SN is added only when the terminal sent a
                    // management response with a serial number.
                    jobj.Add("Code", trans.Code.ToString());
                    if ((link.ManageResponse != null) && (link.ManageResponse.SN != null))
                    {
                        jobj.Add("SN", link.ManageResponse.SN);
                    }

                    return jobj.ToString();
                }
                else if (op.Equals("ASYNC.BATCHCLOSE"))
                {
                    // The marker {"async":"ASYNC.BATCHCLOSE"} is stored before the thread starts,
                    // so ASYNC.RESULT returns it until the worker overwrites the field with the
                    // batch JSON.
                    jobj.Add("async", op);
                    async_Result = jobj.ToString();

                    Thread t = new Thread(async_BatchClose);
                    t.Start();
                    
                    // Returns at once without waiting for the worker thread.
                    return async_Result;
                }
                else if (op.Equals("ASYNC.RESULT"))
                {
                    // return async.Result string

                    return async_Result;
                }
                else if (op.Equals("LOCALTOTALREPORT"))
                {
                    POSLink.ReportRequest repReq = new POSLink.ReportRequest();
                    repReq.TransType = repReq.ParseTransType(op);
                    // EDCType is read without a presence check and passed straight to
                    // ParseEDCType.
                    repReq.EDCType = repReq.ParseEDCType(jargs.Value<String>("EDCType"));

                    link.ReportRequest = repReq;
                    POSLink.ProcessTransResult trans = link.ProcessTrans();

                    if (trans.Code == POSLink.ProcessTransResultCode.OK)
                    {
                        POSLink.ReportResponse repRes = link.ReportResponse;

                        jobj.Add("ResultCode", repRes.ResultCode);
                        jobj.Add("ResultTxt", repRes.ResultTxt);

                        jobj.Add("BatchNum", repRes.BatchNum);
                        jobj.Add("CreditCount", repRes.CreditCount);
                        jobj.Add("CreditAmount", repRes.CreditAmount);
                        jobj.Add("DebitCount", repRes.DebitCount);
                        jobj.Add("DebitAmount", repRes.DebitAmount);
                        jobj.Add("GiftCount", repRes.GiftCount);
                        jobj.Add("GiftAmount", repRes.GiftAmount);

                        return jobj.ToString();
                    }

                    // A non-OK ProcessTrans code gives "".
                    return "";
                }
                else if (op.Equals("LOCALDETAILREPORT"))
                {
                    // request - by saved RefNum. 
                    //           specify FromRefNum & ToRefNum ...or...
                    //           specify EDCType=CREDIT&PaymentType=DEBIT, for example
                    // response - as sent by terminal

                    if ((jargs.GetValue("FromRefNum") != null) && (jargs.GetValue("ToRefNum") != null))
                    {
                        // The range is inclusive: FromRefNum 5 and ToRefNum 7 send three requests,
                        // with RefNum "5", "6" and "7".
                        int fromRefNum = jargs.Value<int>("FromRefNum");
                        int toRefNum = jargs.Value<int>("ToRefNum");

                        POSLink.ReportRequest repReq = new POSLink.ReportRequest();
                        repReq.TransType = repReq.ParseTransType(op);
                        repReq.EDCType = repReq.ParseEDCType(jargs.Value<String>("EDCType"));

                        Newtonsoft.Json.Linq.JArray jarr = new Newtonsoft.Json.Linq.JArray();

                        // If FromRefNum is greater than ToRefNum the loop never runs and the
                        // result is "[]".
                        for (int cnt = fromRefNum; cnt <= toRefNum; cnt++)
                        {
                            repReq.RefNum = cnt.ToString();
                            link.ReportRequest = repReq;
                            POSLink.ProcessTransResult trans = link.ProcessTrans();

                            // Each reference number gets its own object, but it is added to the
                            // array only when the call succeeds and ResultCode is set, so failed
                            // numbers simply do not appear.
                            jobj = new Newtonsoft.Json.Linq.JObject();

                            jobj.Add("ReqRefNum", cnt);

                            if (trans.Code == POSLink.ProcessTransResultCode.OK)
                            {
                                POSLink.ReportResponse repRes = link.ReportResponse;
                                if ((repRes != null) && (repRes.ResultCode != null))
                                {
                                    jobj.Add("PaymentType", repRes.PaymentType);
                                    jobj.Add("ResultCode", repRes.ResultCode);
                                    jobj.Add("ResultTxt", repRes.ResultTxt);

                                    jobj.Add("Timestamp", repRes.Timestamp);
                                    jobj.Add("RefNum", repRes.RefNum);
                                    jobj.Add("ECRRefNum", repRes.ECRRefNum);

                                    jobj.Add("ApprovedAmount", repRes.ApprovedAmount);
                                    jobj.Add("BogusAccountNum", repRes.BogusAccountNum);
                                    jobj.Add("CardType", repRes.CardType);
                                    jobj.Add("AuthCode", repRes.AuthCode);
                                    jobj.Add("ExtData", repRes.ExtData);

                                    jarr.Add(jobj);
                                }
                            }
                        }

                        return jarr.ToString();
                    }
                    else
                    {
                        // Without a ref-number range, one request is sent and filtered by the
                        // optional PaymentType and ECRRefNum.
                        POSLink.ReportRequest repReq = new POSLink.ReportRequest();
                        repReq.TransType = repReq.ParseTransType(op);
                        repReq.EDCType = repReq.ParseEDCType(jargs.Value<String>("EDCType"));

                        if (jargs.GetValue("PaymentType") != null) { repReq.PaymentType = repReq.ParsePaymentType(jargs.Value<String>("PaymentType")); }
                        if (jargs.GetValue("ECRRefNum") != null) { repReq.ECRRefNum = jargs.Value<String>("ECRRefNum"); }

                        link.ReportRequest = repReq;
                        POSLink.ProcessTransResult trans = link.ProcessTrans();

                        if (trans.Code == POSLink.ProcessTransResultCode.OK)
                        {
                            POSLink.ReportResponse repRes = link.ReportResponse;
                            if ((repRes != null) && (repRes.ResultCode != null))
                            {
                                jobj.Add("ResultCode", repRes.ResultCode);
                                jobj.Add("ResultTxt", repRes.ResultTxt);

                                jobj.Add("Timestamp", repRes.Timestamp);
                                jobj.Add("RefNum", repRes.RefNum);

                                jobj.Add("ApprovedAmount", repRes.ApprovedAmount);
                                jobj.Add("BogusAccountNum", repRes.BogusAccountNum);
                                jobj.Add("CardType", repRes.CardType);
                                jobj.Add("AuthCode", repRes.AuthCode);
                                jobj.Add("ExtData", repRes.ExtData);

                                return jobj.ToString();
                            }
                        }

                        return "";
                    }
                }

                // The synchronous batch close answers on the calling thread, unlike
                // ASYNC.BATCHCLOSE.
                if (op.Equals("BATCHCLOSE"))
                {
                    return BatchClose();
                }

                // Any operation not handled above becomes a payment whose transaction type is
                // parsed from the operation name; TenderType is read for every such payment.
                POSLink.PaymentRequest payReq = new POSLink.PaymentRequest();

                payReq.TransType = payReq.ParseTransType(op);
                payReq.TenderType = payReq.ParseTenderType(jargs.Value<String>("TenderType"));

                if (jargs.GetValue("ECRRefNum") != null) { payReq.ECRRefNum = jargs.Value<String>("ECRRefNum"); }

                // Only SALE, ADJUST, RETURN and ISSUE set Amount; VOID relies on OrigRefNum alone.
                if (op.Equals("SALE"))
                {
                    payReq.Amount = jargs.Value<String>("Amount");

                    if (jargs.GetValue("TipAmt") != null) { payReq.TipAmt = jargs.Value<String>("TipAmt"); }
                    if (jargs.GetValue("TaxAmt") != null) { payReq.TaxAmt = jargs.Value<String>("TaxAmt"); }
                    if (jargs.GetValue("CashBackAmt") != null) { payReq.CashBackAmt = jargs.Value<String>("CashBackAmt"); }
                    if (jargs.GetValue("SurchargeAmt") != null) { payReq.SurchargeAmt = jargs.Value<String>("SurchargeAmt"); }

                    String edat = "";

                    // The comparison is case-sensitive, so only the exact tender "CREDIT" turns on
                    // signature capture.
                    if ("CREDIT".Equals(jargs.Value<String>("TenderType")))
                    {
                        String sigDir = Gateway.Pax.root + @"/sigs";
                        if (!System.IO.Directory.Exists(sigDir))
                        {
                            System.IO.Directory.CreateDirectory(sigDir);
                        }

                        payReq.SigSavePath = sigDir;

                        // Signature capture, signature upload and signature return are all
                        // requested through ExtData tags.
                        edat = edat + @"<SignatureCapture>1</SignatureCapture>" + @"<SignUploadFlag>1</SignUploadFlag>" + @"<GetSign>1</GetSign>";
                    }

                    // extended data
                    if (jargs.GetValue("TipRequest") != null)
                    {
                        // The value is read as an integer, so TipRequest 1 yields
                        // "<TipRequest>1</TipRequest>".
                        edat = edat + @"<TipRequest>" + jargs.Value<int>("TipRequest").ToString() + @"</TipRequest>";
                    }

                    // ExtData is set only on SALE; other payment types send none.
                    payReq.ExtData = edat;
                }

                if (op.Equals("VOID"))
                {
                    payReq.OrigRefNum = jargs.Value<String>("OrigRefNum");
                }

                if (op.Equals("ADJUST"))
                {
                    payReq.Amount = jargs.Value<String>("Amount");
                    payReq.OrigRefNum = jargs.Value<String>("OrigRefNum");
                }

                if (op.Equals("RETURN"))
                {
                    payReq.Amount = jargs.Value<String>("Amount");
                }

                if (op.Equals("ISSUE"))
                {
                    payReq.Amount = jargs.Value<String>("Amount");
                }

                link.PaymentRequest = payReq;

                POSLink.ProcessTransResult result = link.ProcessTrans();

                // Output is built only when the transport succeeded and the terminal returned a
                // ResultCode; otherwise the result is "".
                if (result.Code == POSLink.ProcessTransResultCode.OK)
                {
                    POSLink.PaymentResponse payResponse = link.PaymentResponse;
                    if ((payResponse != null) && (payResponse.ResultCode != null))
                    {
                        jobj.Add("ResultCode", payResponse.ResultCode);
                        jobj.Add("ResultTxt", payResponse.ResultTxt);

                        jobj.Add("Timestamp", payResponse.Timestamp);
                        jobj.Add("RefNum", payResponse.RefNum);

                        jobj.Add("ApprovedAmount", payResponse.ApprovedAmount);
                        jobj.Add("BogusAccountNum", payResponse.BogusAccountNum);
                        jobj.Add("CardType", payResponse.CardType);
                        jobj.Add("AuthCode", payResponse.AuthCode);

                        jobj.Add("SigFileName", payResponse.SigFileName);
                        jobj.Add("SignData", payResponse.SignData);

                        jobj.Add("RemainingBalance", payResponse.RemainingBalance);

                        jobj.Add("ExtData", payResponse.ExtData);

                        return jobj.ToString();
                    }
                }

                return "";
            }
            catch (Exception e)
            {
                // The exception is only printed to the console, and the caller sees "".
                Console.WriteLine(e.StackTrace);
            }

            return "";
        }

        /// <summary>
        /// Used by both the synchronous and the background batch close. On a non-OK code it returns
        /// "{}" rather than "", so callers can tell a finished failed close apart from the async
        /// marker.
        /// </summary>
        private static string BatchClose()
        {
            POSLink.PosLink link = new POSLink.PosLink();
            link.CommSetting = comm;
            link.LogManageMent = log;

            POSLink.BatchRequest batchReq = new POSLink.BatchRequest();
            batchReq.TransType = batchReq.ParseTransType("BATCHCLOSE");
            link.BatchRequest = batchReq;

            POSLink.ProcessTransResult trans = link.ProcessTrans();

            Newtonsoft.Json.Linq.JObject jobj = new Newtonsoft.Json.Linq.JObject();
            if (trans.Code == POSLink.ProcessTransResultCode.OK)
            {
                POSLink.BatchResponse batchRes = link.BatchResponse;

                jobj.Add("ResultCode", batchRes.ResultCode);
                jobj.Add("ResultTxt", batchRes.ResultTxt);

                jobj.Add("BatchNum", batchRes.BatchNum);
                jobj.Add("CreditCount", batchRes.CreditCount);
                jobj.Add("CreditAmount", batchRes.CreditAmount);
                jobj.Add("DebitCount", batchRes.DebitCount);
                jobj.Add("DebitAmount", batchRes.DebitAmount);
                jobj.Add("GiftCount", batchRes.GiftCount);
                jobj.Add("GiftAmount", batchRes.GiftAmount);
            }

            return jobj.ToString();
        }

        /// <summary>
        /// Thread entry point; it publishes the batch close JSON through the shared async_Result
        /// field.
        /// </summary>
        private static void async_BatchClose()
        {
            async_Result = BatchClose();
        }
    }
}

namespace Melsalio
{
    /// <summary>
    /// Receives an operation name and any number of untyped arguments.
    /// </summary>
    public interface Callback
    {
        void Callback(string op, params object[] args);
    }
}
