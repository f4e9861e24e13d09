/*
 * Handles each prediction POST. It checks the license, decodes the base64 image from the first
 * instance, asks the shared model for a prediction and returns the model's JSON. Every request
 * gets a RequestInfo that is used for trace logging. Depending on the save flags, the request, the
 * result and the image are then written under the requests folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace CVApp
{
    public class CVController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Set by CVApp.ReadSettings from the registry; SaveRequest saves every request, while
        /// SaveFailure saves only requests that threw.
        /// </summary>
        public static bool SaveRequest { get; set; }
        public static bool SaveFailure { get; set; }
        /// <summary>
        /// Assigned by CVApp.Start before listening begins.
        /// </summary>
        internal static ICVModel Model { get; set; }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Startup maps the root path to this action, so a POST to / lands here.
        /// </summary>
        [System.Web.Http.HttpPost]
        // POST  http://hostname:port/
        public JObject Post(JObject req)
        {
            // check license
            if (CVLicense.IsValid() == false)
            {
                // Rejected with status 401 and the license message as the reason phrase, before
                // the request body is read.
                HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    ReasonPhrase = CVConstants.InvalidLicense
                };
                _logger.Error("Failed processing request: " + message.ReasonPhrase);
                throw new System.Web.Http.HttpResponseException(message);
            }

            DateTime procStartTime = DateTime.Now;
            IOwinRequest owinRequest = Request.GetOwinContext().Request;

            RequestInfo reqInfo = new RequestInfo {  Client = $"{owinRequest.RemoteIpAddress}:{owinRequest.RemotePort}" };
            _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Processing request");

            JObject result = null;
            byte[] img = null;
            try
            {
                // Only instances[0] is read. A missing b64 value yields null, which
                // FromBase64String rejects, and that failure is logged and saved like any other.
                string imgBase64 = (string)req["instances"][0]["inputs"]["b64"];
                img = Convert.FromBase64String(imgBase64);
                reqInfo.Size = img.Length;

                // An option counts as set whenever its key exists, whatever its value;
                // "detect_cells": false still turns cell detection on.
                bool detectCells = req["instances"][0]["inputs"]["detect_cells"] != null;
                bool detectTables = req["instances"][0]["inputs"]["detect_tables"] != null;

                result = Model.Predict(reqInfo, imgBase64, img, detectCells, detectTables);
                return result;
            }
            catch(Exception e)
            {
                _logger.Error(e, $"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Failed to predict");
                reqInfo.Error = e;
                throw;
            }
            finally
            {
                // Set before saving so that the saved info includes the processing time.
                reqInfo.ProcessingTime = DateTime.Now - procStartTime;
                // Save errors are logged and swallowed, so they never replace the response or the
                // original exception.
                try
                {
                    if (SaveRequest || (reqInfo.Error != null && SaveFailure))
                    {
                        Save(reqInfo, req, result, img);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, $"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Failed to save request");
                }
                _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Finished processing request: size = {reqInfo.Size}, time = {reqInfo.ProcessingTime}");
            }
        }

        private void Save(RequestInfo reqInfo, JObject req, JObject result, byte[] image)
        {
            // Files are split by outcome into requests/success or requests/failure, relative to
            // the current directory, and named by the request's Guid.
            string dirName = Path.Combine("requests", reqInfo.Error == null ? "success" : "failure");
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            JObject obj = new JObject();
            // Each part is round-tripped through JSON text to become a JObject; the info part
            // includes the exception when one was recorded.
            obj.Add("info", JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(reqInfo)));
            obj.Add("request", JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(req)));
            if(result != null)
            {
                obj.Add("result", JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(result)));
            }


            File.WriteAllText(Path.Combine(dirName, $"{reqInfo.RefId}.json"), JsonConvert.SerializeObject(obj, Formatting.Indented));
            if (image != null)
            {
                try
                {
                    // The decoded bytes are written as received under a .png name; write errors
                    // are ignored, and the JSON file still holds the base64 copy inside the
                    // request.
                    File.WriteAllBytes(Path.Combine(dirName, $"{reqInfo.RefId}.png"), image);
                }
                catch(Exception)
                {
                    //ignore
                }
            }
        }

    }
}
