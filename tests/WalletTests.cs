using System;
using System.Net;
using MPesa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MpesaIntegration.Tests
{
    // Pay, wait and cancel through Service as Tender calls it, against the wallet service stand-in.
    // One class, so the tests that share the listener's port do not run in parallel.
    public class WalletTests : IDisposable
    {
        private readonly string alertURL = MpesaServer.MpesaServer.ConfiguredURL();
        private readonly MpesaServer.MpesaServer server;
        private readonly Service service = new Service();
        private readonly RequestParam requestParam;

        /// <summary>
        /// pd is set before FetchParamValues because FetchParamValues reads the credentials through
        /// it, as ServiceTests checks.
        /// </summary>
        public WalletTests()
        {
            server = new MpesaServer.MpesaServer(alertURL);
            server.Start();
            MPesa.MpesaIntegration.pd = new payConnectDatalayer.payConnectDatalayer("TORRELIA", false);
            requestParam = service.FetchParamValues(false);
        }

        public void Dispose()
        {
            server.Stop();
        }

        // The POS's request, read into RequestAPI the way Tender fills it.
        private static RequestAPI RequestFor(string mobile)
        {
            // Amount '250.50' becomes 250.5 below, and an empty Amount would become 0.0.
            MPesa.MpesaIntegration.request = JsonConvert.DeserializeObject<Request>("{ProductName: 'TORRELIA', Amount: '250.50', billId: 'B-1001', customer: {mobile: '" + mobile + "', name: 'Jane Wanjiku'}}");
            RequestAPI requestAPI = new RequestAPI();
            requestAPI.amount = double.Parse(string.IsNullOrEmpty(MPesa.MpesaIntegration.request.Amount) ? "0.0" : MPesa.MpesaIntegration.request.Amount);
            requestAPI.billId = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.billId) ? "" : MPesa.MpesaIntegration.request.billId;
            requestAPI.customer = new Customer();
            requestAPI.customer.cardNo = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.cardNo) ? "" : MPesa.MpesaIntegration.request.customer.cardNo;
            requestAPI.customer.mobile = MPesa.MpesaIntegration.request.customer.mobile;
            requestAPI.customer.name = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.name) ? "" : MPesa.MpesaIntegration.request.customer.name;
            return requestAPI;
        }

        /// <summary>
        /// The Post methods return object, so its text is deserialized, and that throws
        /// JsonException when the text does not fit Response.
        /// </summary>
        private static MPesa.Response Read(object obj)
        {
            return JsonConvert.DeserializeObject<MPesa.Response>(obj.ToString());
        }

        [Fact]
        public void PayWaitsForTheCustomerUntilTheCustomerConfirms()
        {
            RequestAPI requestAPI = RequestFor("254712345678");

            MPesa.Response paid = Read(service.PostRedeemAmt(requestParam, requestAPI, ""));
            Assert.Equal("200", paid.status.code);
            Assert.Equal("B-1001", paid.billId);
            Assert.Equal(250.50, paid.amount);
            Assert.Equal("202", Read(service.PostCheckStatus(requestParam, requestAPI, "")).status.code);

            // Plays the customer: the confirm path needs no credentials and turns B-1001 from
            // pending to paid.
            new WebClient().DownloadString(alertURL + "confirm?billId=B-1001");

            Assert.Equal("200", Read(service.PostCheckStatus(requestParam, requestAPI, "")).status.code);
        }

        [Fact]
        public void CancelWhileWaitingEndsThePaymentRequest()
        {
            RequestAPI requestAPI = RequestFor("254712345678");
            Assert.Equal("200", Read(service.PostRedeemAmt(requestParam, requestAPI, "")).status.code);

            MPesa.Response cancelled = Read(service.PostCancelAmt(requestParam, requestAPI, ""));

            Assert.Equal("200", cancelled.status.code);
            Assert.NotEmpty(cancelled.status.message);
            Assert.DoesNotContain(Read(service.PostCheckStatus(requestParam, requestAPI, "")).status.code, new[] { "200", "202" });
        }

        [Fact]
        public void PayWithoutAMobileGivesTheServicesFailureAndMessage()
        {
            MPesa.Response response = Read(service.PostRedeemAmt(requestParam, RequestFor(""), ""));

            Assert.Equal("400", response.status.code);
            Assert.Equal("The customer's mobile number is missing", response.status.message);
        }

        [Fact]
        public void WithTheServiceStoppedPostAnswersItsOwnErrorJson()
        {
            // With the listener closed the post cannot connect, and Service answers with its own
            // JSON, whose status is the plain string "failure" rather than the object that
            // Response expects, so Read throws.
            server.Stop();

            object obj = service.PostRedeemAmt(requestParam, RequestFor("254712345678"), "");

            JObject error = JObject.Parse(obj.ToString());
            Assert.Equal("400", (string)error["code"]);
            Assert.Equal("failure", (string)error["status"]);
            Assert.NotEmpty((string)error["message"]);
            Assert.ThrowsAny<JsonException>(() => Read(obj));
        }
    }
}
