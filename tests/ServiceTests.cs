/*
 * Checks that Service.FetchParamValues reads the credentials through the static
 * MpesaIntegration.pd data layer and that Service.log appends to Mpesa.log beside the data-layer
 * assembly.
 */
using System;
using System.IO;
using MPesa;
using Xunit;

namespace MpesaIntegration.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void FetchParamValuesReadsTheCredentialsThroughTheDataLayer()
        {
            MPesa.MpesaIntegration.pd = new payConnectDatalayer.payConnectDatalayer("TORRELIA", false);

            RequestParam requestParam = new Service().FetchParamValues(false);

            Assert.Equal("torrelia-pos", requestParam.serviceUserId);
            Assert.Equal("mpesa-pass-730", requestParam.passCode);
            Assert.Equal("TOR20260730", requestParam.rootOrderNo);
        }

        [Fact]
        public void LogAppendsTheLineToTheDataLayersMpesaLog()
        {
            // The Guid makes the line unique, so the check cannot pass on a line that an earlier
            // run appended to the same log.
            string message = "log test " + Guid.NewGuid();

            Service.log(message);

            string logFile = Path.Combine(Path.GetDirectoryName(typeof(payConnectDatalayer.clsLogs).Assembly.Location), "Mpesa.log");
            Assert.Contains(message, File.ReadAllText(logFile));
        }
    }
}
