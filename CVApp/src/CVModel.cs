/*
 * Runs image prediction with TensorFlow saved models. A default model always runs, and an optional
 * table model has its raw output refined by the external post-processing server over loopback
 * HTTP. Both sessions are created in the constructor and disposed by Stop. Predict feeds one image
 * tensor to the default model and, when asked and available, to the table model. It then merges
 * both results into one prediction with a single label list and remapped class numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json.Linq;
using RestSharp;
using TensorFlow;

namespace CVApp
{
    internal class CVModel : ICVModel
    {
        public const string APIVersion = "2.0";
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Port of the post-processing server; CVApp passes its own port plus one.
        /// </summary>
        private int _ppServerPort;
        private TFSession _defaultModelSession;
        /// <summary>
        /// Null when no table model directory was given; Predict checks it to skip all table work.
        /// </summary>
        private TFSession _tableModelSession;

        public CVModel(int ppServerPort, string modelDir, string tableModelDir)
        {
            _ppServerPort = ppServerPort;
            try
            {
                DateTime start = DateTime.Now;
                using (TFSessionOptions TFSessionOpts = new TFSessionOptions())
                using (TFBuffer TFBuff = new TFBuffer())
                {
                    _logger.Info("Loading default model ...");
                    // Loads the model tagged serve from the directory into a new graph; the
                    // options and buffer are disposed as soon as loading ends.
                    _defaultModelSession = TFSession.FromSavedModel(TFSessionOpts, null, modelDir, new string[] { "serve" }, new TFGraph(), TFBuff, null);
                }

                if (!string.IsNullOrEmpty(tableModelDir))
                {
                    using (TFSessionOptions TFSessionOpts = new TFSessionOptions())
                    using (TFBuffer TFBuff = new TFBuffer())
                    {
                        _logger.Info("Loading table model ...");
                        _tableModelSession = TFSession.FromSavedModel(TFSessionOpts, null, tableModelDir, new string[] { "serve" }, new TFGraph(), TFBuff, null);
                    }
                }
                _logger.Info($"Model loaded. Time spent: {(DateTime.Now - start).TotalMilliseconds} ms");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Model failed to load");
                // Rethrown so CVApp.Start fails and runs its cleanup.
                throw;
            }
        }

        /// <summary>
        /// Expects a fully constructed object, since the default session is used without a null
        /// check.
        /// </summary>
        public void Stop()
        {
            _defaultModelSession.Dispose();
            if(_tableModelSession != null)
            {
                _tableModelSession.Dispose();
            }
            _logger.Info("Model unloaded");
        }

        public JObject Predict(RequestInfo reqInfo, string imageStrBase64, byte[] imageData, bool detectCells, bool detectTables)
        {
            using TFTensor tensor = TFTensor.CreateString(new byte[][] { imageData }, new TFShape(1));

            // The string tensor built above has shape [1] and holds the raw image bytes; the same
            // tensor feeds both models and is disposed when Predict returns.
            DateTime start = DateTime.Now;
            _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Default model prediction starts");
            Dictionary<string, object> predictions = DefaultPrediction(tensor);
            _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Default model prediction took {DateTime.Now - start}");
            // Table work needs both a loaded table model and at least one option; cells alone
            // still run the table model, but the server is then told not to detect tables.
            if (_tableModelSession != null && (detectCells || detectTables))
            {
                start = DateTime.Now;
                _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Table model prediction starts");
                Dictionary<string, object> tablePredictions = TablesPrediction(imageStrBase64, tensor, detectTables);
                _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Table model prediction took {DateTime.Now - start}");

                start = DateTime.Now;
                _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Table model post-processing starts");
                predictions = MergePredictions(predictions, tablePredictions);
                _logger.Info($"CLIENT {reqInfo.Client}, trace: {reqInfo.RefId}: Table model post-processing took {DateTime.Now - start}");
            }
            
            // Response shape: api_version plus a predictions array with one object, which holds
            // either the default outputs alone or the merged ones.
            return new JObject()
            {
                ["api_version"] = APIVersion,
                ["predictions"] = new JArray() { JToken.FromObject(predictions) }
            };
        }

        /// <summary>
        /// Runs the default graph once and returns its single batch entry as plain arrays, keyed by
        /// the names the response uses.
        /// </summary>
        private Dictionary<string, object> DefaultPrediction(TFTensor imageTensor)
        {
            TFSession.Runner runner = _defaultModelSession.GetRunner();
            runner.AddInput(_defaultModelSession.Graph["image_as_string"][0], imageTensor);
            // Outputs come back in this fetch order, so tensors[0] to tensors[6] below depend on
            // it; any reordering here must be matched in the reads.
            runner.Fetch(
                _defaultModelSession.Graph["import/detection_boxes"][0],
                _defaultModelSession.Graph["import/detection_scores"][0],
                _defaultModelSession.Graph["import/detection_classes"][0],
                _defaultModelSession.Graph["Add"][0],
                _defaultModelSession.Graph["labels"][0],
                _defaultModelSession.Graph["strided_slice_2"][0],
                _defaultModelSession.Graph["flags_labels"][0]
            );

            TFTensor[] tensors = runner.Run();

            // Each numeric output has a leading batch dimension, and index 0 takes the single
            // image fed in.
            var detection_boxes = (float[][][])tensors[0].GetValue(jagged: true);
            var boxes = detection_boxes[0];
            // truncate values for performance
            for(int i=0; i<boxes.Length; i++)
            {
                // Rounds in place to five decimals, e.g. 0.123456789 becomes 0.12346, which
                // shortens the JSON text.
                TruncateFloats(boxes[i]);
            }


            var scores_t = (float[][])tensors[1].GetValue(jagged: true);
            var scores = scores_t[0];

            TruncateFloats(scores);

            var classes_t = (float[][])tensors[2].GetValue(jagged: true);
            var classes = classes_t[0];

            // The output at fetch position 3 is returned as detection_mask and the one at position
            // 5 as flags.
            var detection_mask_t = (int[][])tensors[3].GetValue(jagged: true);
            var detection_mask = detection_mask_t[0];
            
            // String outputs take no batch index; each decoded element becomes one label.
            var labels_t = TFTensor.DecodeMultiDimensionString(tensors[4]);
            var labels = new string[labels_t.Length];
            for (int i = 0; i < labels_t.Length; i++)
            {
                labels[i] = Encoding.UTF8.GetString(labels_t[i]);
            }

            var flags_t = (int[][])tensors[5].GetValue(jagged: true);
            var flags = flags_t[0];

            var flags_labels_t = TFTensor.DecodeMultiDimensionString(tensors[6]);
            var flags_labels = new string[flags_labels_t.Length];
            for (int i = 0; i < flags_labels_t.Length; i++)
            {
                flags_labels[i] = Encoding.UTF8.GetString(flags_labels_t[i]);
            }
            // The values above are copies, so the native output tensors are released here.
            Array.ForEach(tensors, t => t.Dispose());

            return new Dictionary<string, object>()
            {
                { "detection_boxes", boxes },
                { "detection_classes", classes },
                { "detection_mask", detection_mask },
                { "detection_scores", scores },
                { "labels", labels },
                { "flags", flags },
                { "flags_labels", flags_labels },
            };
        }

        /// <summary>
        /// Runs the table graph on the same image, then sends the raw outputs and the base64 image
        /// to the post-processing server. It returns the server's refined tables together with the
        /// table model's own labels.
        /// </summary>
        private Dictionary<string, object> TablesPrediction(string imageBase64, TFTensor imageTensor, bool detectTables)
        {
            TFSession.Runner runner = _tableModelSession.GetRunner();
            runner.AddInput(_tableModelSession.Graph["image_as_string"][0], imageTensor);
            runner.Fetch(
                _tableModelSession.Graph["import/detection_boxes"][0],
                _tableModelSession.Graph["import/detection_scores"][0],
                _tableModelSession.Graph["import/detection_classes"][0],
                _tableModelSession.Graph["Add"][0],
                _tableModelSession.Graph["labels"][0]
            );

            TFTensor[] tensors = runner.Run();

            // These boxes are sent unrounded; rounding applies only to what the server returns.
            var detection_boxes = (float[][][])tensors[0].GetValue(jagged: true);
            var boxes = detection_boxes[0];
            var scores_t = (float[][])tensors[1].GetValue(jagged: true);
            var scores = scores_t[0];

            var classes_t = (float[][])tensors[2].GetValue(jagged: true);
            var classes = classes_t[0];

            var detection_mask_t = (int[][])tensors[3].GetValue(jagged: true);
            var detection_mask = detection_mask_t[0];

            var labels_t = TFTensor.DecodeMultiDimensionString(tensors[4]);
            var labels = new string[labels_t.Length];
            for (int i = 0; i < labels_t.Length; i++)
            {
                labels[i] = Encoding.UTF8.GetString(labels_t[i]);
            }
            Array.ForEach(tensors, t => t.Dispose());

            var b64_http = new RestClient($"http://127.0.0.1:{_ppServerPort}");
            var b64_req = new RestRequest("/postprocessing", Method.POST);
            b64_req.AddJsonBody(new
            {
                b64 = imageBase64,
                boxes = boxes,
                scores = scores,
                classes = classes,
                masks = detection_mask,
                detect_tables = detectTables ? "1" : "0"
            });

            var b64_resp = b64_http.Execute(b64_req);
            // A failed or unreachable call throws, which fails the whole request; the controller
            // then logs it and may save it as a failure.
            if (!b64_resp.IsSuccessful)
            {
                throw new Exception($"Failed to call post-processing container: {b64_resp.StatusCode}, {b64_resp.Content}");
            }
            var respObj = JObject.Parse(b64_resp.Content);

            // The server's boxes and scores replace the model's; the labels stay those of the
            // table model.
            boxes = ((JArray)respObj["table_boxes"]).Value<JArray>().ToObject<float[][]>();
            // truncate values for performance
            for (int i = 0; i < boxes.Length; i++)
            {
                TruncateFloats(boxes[i]);
            }
            scores = ((JArray)respObj["table_scores"]).Value<JArray>().ToObject<float[]>();
            TruncateFloats(scores);


            var jsonRes = new Dictionary<string, object>()
            {
                { "table_boxes", boxes },
                { "table_scores", scores },
                { "table_classes", ((JArray)respObj["table_classes"]).Value<JArray>().ToObject<float[]>() },
                { "table_mask", ((JArray)respObj["table_mask"]).Value<JArray>().ToObject<int[]>() },
                { "table_labels", labels }
            };

            // tables is optional and copied only when the server sends it.
            if(respObj.ContainsKey("tables"))
            {
                jsonRes["tables"] = ((JArray)respObj["tables"]).Value<JArray>().ToObject<int[][][]>();
            }
            return jsonRes;
        }

        /// <summary>
        /// Appends the table results after the default ones, so index i in classes, boxes, scores
        /// and masks describes the same detection.
        /// </summary>
        private Dictionary<string, object> MergePredictions(Dictionary<string, object> defPrediction, Dictionary<string, object> tablePrediction)
        {
            var result = new Dictionary<string, object>();
            // Flags come from the default model only.
            result["flags"] = defPrediction["flags"];
            result["flags_labels"] = defPrediction["flags_labels"];

            // The class shift keeps table classes pointing at the right merged label. With 3
            // default labels [d0, d1, d2] and table labels [shared, a, b], the merged list is [d0,
            // d1, d2, a, b]. Table class 1 becomes 1 + 3 - 1 = 3, which is the index of a.
            var CLASSES_NO = ((string[])defPrediction["labels"]).Length;
            var classes = ((float[])defPrediction["detection_classes"]).ToList();
            for (int i=0; i< ((float[])tablePrediction["table_classes"]).Length; i++)
            {
                // Example: with 5 default labels, table class 2 becomes 2 + 5 - 1 = 6. Table class 0
                // stays 0, the label that both models share.
                classes.Add(((float[])tablePrediction["table_classes"])[i] == 0 ? 0 : ((float[])tablePrediction["table_classes"])[i] + CLASSES_NO - 1);
            }
            result["detection_classes"] = classes;

            var boxes = ((float[][])defPrediction["detection_boxes"]).ToList();
            boxes.AddRange((float[][])tablePrediction["table_boxes"]);
            result["detection_boxes"] = boxes;

            var scores = ((float[])defPrediction["detection_scores"]).ToList();
            scores.AddRange((float[])tablePrediction["table_scores"]);
            result["detection_scores"] = scores;

            var labels = ((string[])defPrediction["labels"]).ToList();
            // Skip(1) drops the table model's label 0, the one shared with the default labels,
            // which keeps the class shift above in line.
            labels.AddRange(((string[])tablePrediction["table_labels"]).Skip(1));
            result["labels"] = labels;
            
            var masks = ((int[])defPrediction["detection_mask"]).ToList();
            masks.AddRange((int[])tablePrediction["table_mask"]);
            result["detection_mask"] = masks;

            if (tablePrediction.ContainsKey("tables"))
            {
                result["tables"] = tablePrediction["tables"];
            }

            return result;
        }

        /// <summary>
        /// Rounds each element in place using Math.Round's default midpoint-to-even rule, so arrays
        /// already placed in a result dictionary change as well.
        /// </summary>
        private static void TruncateFloats(float[] fa)
        {
            for(int i=0; i < fa.Length; i++)
            {
                fa[i] = (float)Math.Round(fa[i], 5);
            }
        }
    }
}
