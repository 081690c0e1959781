/*
 * Drives Gateway.Pax through its string interface. Each Send takes an operation name and relaxed
 * JSON arguments and returns JSON text or an empty string, which the tests parse with Newtonsoft.
 * The in-memory POSLink terminal keeps its payments and batch number for the whole run, so the
 * payment tests call Open first and read RefNums from replies instead of assuming values. xUnit
 * builds a new instance for every test, so the constructor sets the roots each time. It runs this
 * class's tests one at a time, which keeps their batches apart.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using Pax = Gateway.Pax;

namespace Kiosko.Tests
{
    // Gateway.Pax against the POSLink stand-in terminal, with the roots set as the window sets them.
    public class PaxTests
    {
        public PaxTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "kiosko-pax");
            Gateway.Pax.root = root;
            Gateway.Log.root = root;
        }

        // INIT, then an empty batch to start from.
        private static void Open()
        {
            Assert.Equal("OK", (string)JObject.Parse(Pax.Send("INIT", "{}"))["Code"]);
            // Totals whatever earlier tests left and opens a new batch, so later totals count only
            // this test's payments.
            Pax.Send("BATCHCLOSE", "{}");
        }

        private static JObject Sale(string tender, string amount, string ecr = "1")
        {
            // Pax accepts this relaxed JSON, with unquoted keys and single-quoted values; the
            // tender must be CREDIT, DEBIT or GIFT.
            return JObject.Parse(Pax.Send("SALE", "{TenderType:'" + tender + "',Amount:'" + amount + "',ECRRefNum:'" + ecr + "'}"));
        }

        [Fact]
        public void InitReachesTheTerminalAndNothingBeforeIt()
        {
            // Clears Pax's private static comm field, found by name, so the calls below see a Pax
            // that was never initialized. Renaming that field breaks this line at run time.
            typeof(Pax).GetField("comm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Before INIT, payments and reports answer with an empty string.
            Assert.Equal("", Pax.Send("SALE", "{TenderType:'CREDIT',Amount:'100'}"));
            Assert.Equal("", Pax.Send("LOCALTOTALREPORT", "{}"));

            // INIT takes the connection fields and answers OK with a serial number.
            JObject init = JObject.Parse(Pax.Send("INIT", "{DestIP:'127.0.0.1',DestPort:'10009',CommType:'TCP',TimeOut:'3000'}"));
            Assert.Equal("OK", (string)init["Code"]);
            Assert.False(string.IsNullOrEmpty((string)init["SN"]));
        }

        [Fact]
        public void SalesAddUpInTheTotalReport()
        {
            Open();
            JObject sale = Sale("CREDIT", "1250");
            Assert.Equal("000000", (string)sale["ResultCode"]);
            Assert.Equal("1250", (string)sale["ApprovedAmount"]);
            // The signature path lies under root/sigs, the root the constructor set.
            Assert.StartsWith(Path.Combine(Pax.root, "sigs"), (string)sale["SigFileName"]);
            Sale("CREDIT", "750");
            Sale("DEBIT", "300");
            JObject ret = JObject.Parse(Pax.Send("RETURN", "{TenderType:'CREDIT',Amount:'200'}"));
            Assert.Equal("000000", (string)ret["ResultCode"]);

            // Credit is 1250 + 750 − 200 = 1800, because a RETURN counts against the sum while
            // still adding to the count of 3. Debit is the single 300 sale.
            JObject all = JObject.Parse(Pax.Send("LOCALTOTALREPORT", "{EDCType:'ALL'}"));
            Assert.Equal("3", (string)all["CreditCount"]);
            Assert.Equal("1800", (string)all["CreditAmount"]);
            Assert.Equal("1", (string)all["DebitCount"]);
            Assert.Equal("300", (string)all["DebitAmount"]);
            Assert.Equal("0", (string)all["GiftCount"]);

            // EDCType narrows the report to one tender, so credit shows 0 while debit keeps 300.
            JObject debit = JObject.Parse(Pax.Send("LOCALTOTALREPORT", "{EDCType:'DEBIT'}"));
            Assert.Equal("0", (string)debit["CreditCount"]);
            Assert.Equal("300", (string)debit["DebitAmount"]);
        }

        [Fact]
        public void DetailReportByRangeSkipsMissingRefNumsAndByFilterFindsTheFirstMatch()
        {
            Open();
            // The second sale's RefNum is first + 1, because one counter numbers every payment.
            int first = int.Parse((string)Sale("CREDIT", "100", "A1")["RefNum"]);
            Sale("DEBIT", "200", "A2");

            // Take first = 5: the range asks for 4 to 7. Payment 4, if any, lies in a closed
            // batch, and 7 does not exist, so only 5 and 6 come back, as an array in RefNum order.
            JArray range = JArray.Parse(Pax.Send("LOCALDETAILREPORT", "{FromRefNum:" + (first - 1) + ",ToRefNum:" + (first + 2) + "}"));
            Assert.Equal(2, range.Count);
            Assert.Equal(first, (int)range[0]["ReqRefNum"]);
            Assert.Equal("SALE", (string)range[0]["PaymentType"]);
            Assert.Equal("A2", (string)range[1]["ECRRefNum"]);

            // Filters without a range give a single object, the first open payment matching them
            // all, which here is the debit sale.
            JObject found = JObject.Parse(Pax.Send("LOCALDETAILREPORT", "{EDCType:'DEBIT',PaymentType:'SALE'}"));
            Assert.Equal((first + 1).ToString(), (string)found["RefNum"]);
            Assert.Equal("200", (string)found["ApprovedAmount"]);
            // No match gives an empty string instead of JSON.
            Assert.Equal("", Pax.Send("LOCALDETAILREPORT", "{ECRRefNum:'none'}"));
        }

        [Fact]
        public void VoidAndAdjustActOnTheirRefNumAndRefuseAnUnknownOne()
        {
            Open();
            string voided = (string)Sale("CREDIT", "100")["RefNum"];
            string adjusted = (string)Sale("CREDIT", "200")["RefNum"];

            // VOID marks the 100 sale voided and ADJUST changes the 200 sale to 260. Neither new
            // record is counted itself, so one credit sale of 260 remains.
            Assert.Equal("000000", (string)JObject.Parse(Pax.Send("VOID", "{TenderType:'CREDIT',OrigRefNum:'" + voided + "'}"))["ResultCode"]);
            Assert.Equal("000000", (string)JObject.Parse(Pax.Send("ADJUST", "{TenderType:'CREDIT',Amount:'260',OrigRefNum:'" + adjusted + "'}"))["ResultCode"]);
            JObject totals = JObject.Parse(Pax.Send("LOCALTOTALREPORT", "{}"));
            Assert.Equal("1", (string)totals["CreditCount"]);
            Assert.Equal("260", (string)totals["CreditAmount"]);

            // A voided payment is no longer found by its RefNum, and no open payment has RefNum
            // 999999, so both requests are declined.
            Assert.NotEqual("000000", (string)JObject.Parse(Pax.Send("VOID", "{TenderType:'CREDIT',OrigRefNum:'" + voided + "'}"))["ResultCode"]);
            Assert.NotEqual("000000", (string)JObject.Parse(Pax.Send("ADJUST", "{TenderType:'CREDIT',Amount:'1',OrigRefNum:'999999'}"))["ResultCode"]);
        }

        [Fact]
        public void BatchCloseReportsTheTotalsAndEmptiesTheBatch()
        {
            Open();
            Sale("CREDIT", "400");
            // Closing returns the batch's totals before the batch number moves on.
            JObject closed = JObject.Parse(Pax.Send("BATCHCLOSE", "{}"));
            Assert.Equal("000000", (string)closed["ResultCode"]);
            Assert.Equal("1", (string)closed["CreditCount"]);
            Assert.Equal("400", (string)closed["CreditAmount"]);

            JObject after = JObject.Parse(Pax.Send("LOCALTOTALREPORT", "{}"));
            Assert.Equal("0", (string)after["CreditCount"]);
            // The next report shows the new, empty batch, numbered one higher.
            Assert.Equal(int.Parse((string)closed["BatchNum"]) + 1, int.Parse((string)after["BatchNum"]));
        }

        [Fact]
        public void AsyncBatchCloseLeavesItsResultForAsyncResult()
        {
            Open();
            Sale("DEBIT", "900");
            // The close may already be done when ASYNC.BATCHCLOSE answers.
            JObject result = JObject.Parse(Pax.Send("ASYNC.BATCHCLOSE", "{}"));
            // Polls ASYNC.RESULT every 100 ms, up to 50 times (about five seconds), while the
            // reply still has an async key; a finished reply holds the batch totals.
            for (int i = 0; i < 50 && result["async"] != null; i++)
            {
                Thread.Sleep(100);
                result = JObject.Parse(Pax.Send("ASYNC.RESULT", "{}"));
            }
            Assert.Equal("1", (string)result["DebitCount"]);
            Assert.Equal("900", (string)result["DebitAmount"]);
        }
    }
}
