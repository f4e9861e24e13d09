using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CVApp;
using Microsoft.Owin.Hosting;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CV.Tests
{
    public class ServiceTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void ClearLicensing()
        {
            Registry.LocalMachine.DeleteSubKeyTree(CVConstants.CVServiceLicensingRegKey, false);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartRefusesWithoutValidLicense(bool expired)
        {
            ClearLicensing();
            using (var key = Registry.LocalMachine.CreateSubKey(CVConstants.CVServiceLicensingRegKey))
            {
                if (expired)
                {
                    long yesterday = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
                    key.SetValue(CVConstants.LicenseSubKey, Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"EndDate\":{yesterday}}}")));
                }
            }

            var e = Assert.Throws<Exception>(() => CVApp.CVApp.Instance.Start("model", "table_model"));
            Assert.Equal("Missing, invalid or expired license", e.Message);
        }

        [Fact]
        public void CustomCommand222RestartsThroughStartAndOthersAreOnlyLogged()
        {
            ClearLicensing();
            MethodInfo onCustomCommand = typeof(CVService.CVService).GetMethod("OnCustomCommand", BindingFlags.NonPublic | BindingFlags.Instance);
            var service = new CVService.CVService();

            onCustomCommand.Invoke(service, new object[] { 111 });
            var e = Assert.Throws<TargetInvocationException>(() => onCustomCommand.Invoke(service, new object[] { CVConstants.RestartCmd }));
            Assert.Equal(CVConstants.InvalidLicense, e.InnerException.Message);
        }

        [Fact]
        public async Task PredictionAnswers401WithoutLicense()
        {
            ClearLicensing();
            string url = $"http://127.0.0.1:{FreePort()}";
            using (WebApp.Start<Startup>(url))
            using (var client = new HttpClient())
            {
                var body = new StringContent("{\"instances\":[{\"inputs\":{\"b64\":\"\"}}]}", Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url + "/", body);
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Equal(CVConstants.InvalidLicense, response.ReasonPhrase);
            }
        }
    }
}
