// Stand-in for TensorFlowSharp and the trained models, which can't be had here. Only the members
// that CVModel calls. A saved model is a folder holding labels.txt (and, for the default model,
// flags_labels.txt); running a session computes the detections from the fed image: each band of
// rows that holds pixels darker than mid-grey, between blank rows, is one detection of class 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace TensorFlow
{
    public class TFSessionOptions : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class TFBuffer : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class TFStatus
    {
    }

    public class TFShape
    {
        public TFShape(params long[] dims)
        {
        }
    }

    public class TFGraph
    {
        public TFOperation this[string name] => new TFOperation { Name = name };
    }

    public class TFOperation
    {
        public string Name { get; set; }
        public TFOutput this[int index] => new TFOutput { Name = Name };
    }

    public class TFOutput
    {
        public string Name { get; set; }
    }

    public class TFTensor : IDisposable
    {
        private readonly object _value;

        internal TFTensor(object value)
        {
            _value = value;
        }

        public static TFTensor CreateString(byte[][] buffer, TFShape shape) => new TFTensor(buffer);

        public static byte[][] DecodeMultiDimensionString(TFTensor tensor) => (byte[][])tensor._value;

        public object GetValue(bool jagged = false) => _value;

        public void Dispose()
        {
        }
    }

    public class TFSession : IDisposable
    {
        private readonly string[] _labels;
        private readonly string[] _flagsLabels;

        private TFSession(TFGraph graph, string[] labels, string[] flagsLabels)
        {
            Graph = graph;
            _labels = labels;
            _flagsLabels = flagsLabels;
        }

        public TFGraph Graph { get; }

        /// <summary>
        /// Throws when the folder or its labels.txt is missing.
        /// </summary>
        public static TFSession FromSavedModel(TFSessionOptions sessionOptions, TFBuffer runOptions, string exportDir, string[] tags, TFGraph graph, TFBuffer metaGraphDef, TFStatus status = null)
        {
            string flagsFile = Path.Combine(exportDir, "flags_labels.txt");
            return new TFSession(graph, File.ReadAllLines(Path.Combine(exportDir, "labels.txt")),
                File.Exists(flagsFile) ? File.ReadAllLines(flagsFile) : new string[0]);
        }

        public Runner GetRunner() => new Runner(this);

        public void Dispose()
        {
        }

        /// <summary>
        /// Boxes are [ymin, xmin, ymax, xmax] of a band's dark pixels, normalised to 0..1; the score
        /// is the share of dark pixels in the box.
        /// </summary>
        private static void Detect(byte[] image, List<float[]> boxes, List<float> scores)
        {
            using (var bitmap = new Bitmap(new MemoryStream(image)))
            {
                float height = bitmap.Height, width = bitmap.Width;
                int top = -1, left = int.MaxValue, right = -1, dark = 0;
                for (int y = 0; y <= bitmap.Height; y++)
                {
                    int rowDark = 0;
                    for (int x = 0; y < bitmap.Height && x < bitmap.Width; x++)
                    {
                        if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
                        {
                            rowDark++;
                            left = Math.Min(left, x);
                            right = Math.Max(right, x);
                        }
                    }
                    if (rowDark > 0)
                    {
                        top = top < 0 ? y : top;
                        dark += rowDark;
                    }
                    else if (top >= 0)
                    {
                        boxes.Add(new[] { top / height, left / width, y / height, (right + 1) / width });
                        scores.Add(dark / (float)((y - top) * (right + 1 - left)));
                        top = -1;
                        left = int.MaxValue;
                        right = -1;
                        dark = 0;
                    }
                }
            }
        }

        private static byte[][] Strings(string[] lines) => lines.Select(Encoding.UTF8.GetBytes).ToArray();

        public class Runner
        {
            private readonly TFSession _session;
            private readonly List<string> _fetches = new List<string>();
            private TFTensor _image;

            internal Runner(TFSession session)
            {
                _session = session;
            }

            public Runner AddInput(TFOutput input, TFTensor value)
            {
                _image = value;
                return this;
            }

            public Runner Fetch(params TFOutput[] outputs)
            {
                _fetches.AddRange(outputs.Select(o => o.Name));
                return this;
            }

            /// <summary>
            /// Every output keeps the batch dimension; the batch is the one fed image.
            /// </summary>
            public TFTensor[] Run()
            {
                var boxes = new List<float[]>();
                var scores = new List<float>();
                Detect(TFTensor.DecodeMultiDimensionString(_image)[0], boxes, scores);
                var outputs = new Dictionary<string, object>
                {
                    ["import/detection_boxes"] = new[] { boxes.ToArray() },
                    ["import/detection_scores"] = new[] { scores.ToArray() },
                    ["import/detection_classes"] = new[] { Enumerable.Repeat(1f, boxes.Count).ToArray() },
                    ["Add"] = new[] { Enumerable.Repeat(1, boxes.Count).ToArray() },
                    ["labels"] = Strings(_session._labels),
                    ["strided_slice_2"] = new[] { new int[_session._flagsLabels.Length] },
                    ["flags_labels"] = Strings(_session._flagsLabels),
                };
                return _fetches.Select(name => new TFTensor(outputs[name])).ToArray();
            }
        }
    }
}
