using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CVApp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CV.Tests
{
    public class ModelTests
    {
        private static readonly string ModelDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model");
        private static readonly string TableModelDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "table_model");

        /// <summary>
        /// A white PNG with two black rectangles: rows 10-29, columns 10-39 and rows 60-79, columns 50-89.
        /// </summary>
        private static byte[] TwoRectangles()
        {
            using (var bitmap = new Bitmap(100, 100))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.Black, 10, 10, 30, 20);
                graphics.FillRectangle(Brushes.Black, 50, 60, 40, 20);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private static JToken Predict(CVModel model, bool detectCells, bool detectTables)
        {
            byte[] image = TwoRectangles();
            JObject result = model.Predict(new RequestInfo(), Convert.ToBase64String(image), image, detectCells, detectTables);
            Assert.Equal("2.0", (string)result["api_version"]);
            return result["predictions"][0];
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PredictFindsTheRectanglesAndIgnoresFlagsWithoutTableModel(bool flags)
        {
            var model = new CVModel(ServiceTests.FreePort(), ModelDir, null);
            JToken prediction = Predict(model, flags, flags);

            Assert.Equal(new[] { new[] { 0.1f, 0.1f, 0.3f, 0.4f }, new[] { 0.6f, 0.5f, 0.8f, 0.9f } }, prediction["detection_boxes"].ToObject<float[][]>());
            Assert.Equal(new[] { 1f, 1f }, prediction["detection_scores"].ToObject<float[]>());
            Assert.Equal(new[] { 1f, 1f }, prediction["detection_classes"].ToObject<float[]>());
            Assert.Equal(new[] { "background", "button", "text" }, prediction["labels"].ToObject<string[]>());
            Assert.Equal(new[] { "dark_theme", "scrolled" }, prediction["flags_labels"].ToObject<string[]>());
            Assert.Null(prediction["tables"]);
        }

        [Fact]
        public void PredictMergesTableDetectionsFromTheHelper()
        {
            // CVApp starts the helper on its port + 1; before any start its port is the default.
            int helperPort = CVConstants.Port + 1;
            var stop = new ManualResetEvent(false);
            MethodInfo run = typeof(CVApp.CVApp).GetMethod("RunPostProcessingServer", BindingFlags.NonPublic | BindingFlags.Instance);
            var thread = new Thread(() => run.Invoke(CVApp.CVApp.Instance, new object[] { TableModelDir, stop }));
            thread.Start();
            try
            {
                WaitForPort(helperPort);
                JToken prediction = Predict(new CVModel(helperPort, ModelDir, TableModelDir), false, true);

                Assert.Equal(new[] { 1f, 1f, 3f, 3f }, prediction["detection_classes"].ToObject<float[]>());
                Assert.Equal(new[] { "background", "button", "text", "table", "cell" }, prediction["labels"].ToObject<string[]>());
                Assert.Equal(new[] { 0.6f, 0.5f, 0.8f, 0.9f }, prediction["detection_boxes"].ToObject<float[][]>()[3]);
                Assert.Equal(4, prediction["detection_scores"].Count());
                Assert.Equal(4, prediction["detection_mask"].Count());
                Assert.Equal(new[] { new[] { new[] { 0 } }, new[] { new[] { 1 } } }, prediction["tables"].ToObject<int[][][]>());
            }
            finally
            {
                stop.Set();
                thread.Join();
            }
            // Stopping ends the helper with the server it runs, so the helper port is free again.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", helperPort));
        }

        [Fact]
        public void PredictThrowsWhenTheHelperIsNotRunning()
        {
            var model = new CVModel(ServiceTests.FreePort(), ModelDir, TableModelDir);
            var e = Assert.Throws<Exception>(() => Predict(model, true, false));
            Assert.StartsWith("Failed to call post-processing container: 0", e.Message);
        }

        private static void WaitForPort(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
