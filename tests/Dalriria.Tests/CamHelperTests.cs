/*
 * Runs the camera background service on a synthetic 64x48 frame, using ONNX models written byte by
 * byte as protobuf. Each model's output is the frame's green channel. Each test writes a model
 * into a folder from TestFolders.Make, passes its path to SetModel and picks a background mode. It
 * then compares pixel (32,24), a lime check in the person, with pixel (4,4), a blue check in the
 * background. The byte helpers build upward: Varint first, then the Number, Text and Message
 * fields, then the Node, Constant and Value entries, and finally Model.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Dalriria.CamHelper;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Camera background (003). No real model can be had, so each test writes a tiny ONNX model with the
    /// names and shapes the service expects, whose foreground is the green channel: the "person" in
    /// the frame is green and white, the background blue and black.
    /// </summary>
    public class CamHelperTests
    {
        /// <summary>
        /// What SetBackgroundColor("#FF8000") should give; FromArgb sets alpha 255, and the ToArgb
        /// comparisons include it.
        /// </summary>
        private static readonly Color Orange = Color.FromArgb(255, 128, 0);

        [Theory]
        [InlineData(SegmentationModelType.RVM)]
        [InlineData(SegmentationModelType.PPHumanSeg)]
        public void ProcessFrame_KeepsThePersonAndBlursReplacesOrColoursTheBackground(SegmentationModelType modelType)
        {
            var dir = TestFolders.Make();
            var image = Path.Combine(dir, "bg.png");
            // A single-colour image, so any part of it scaled onto the background reads
            // (200,100,50) at pixel (4,4).
            using (var bg = new Bitmap(10, 10))
            {
                using (var g = Graphics.FromImage(bg)) g.Clear(Color.FromArgb(200, 100, 50));
                bg.Save(image, ImageFormat.Png);
            }
            using (var camHelper = new CamHelper.CamHelper(false))
            using (var frame = Frame())
            {
                camHelper.SetModel(modelType, modelType == SegmentationModelType.RVM ? Rvm(dir) : PPHumanSeg(dir));

                // Strength 9 mixes the 2x2 blue and black checks, so the asserts expect a blue
                // level between the two and almost no red or green, with the person pixel
                // unchanged.
                camHelper.SetBackgroundType(BackgroundType.Blur);
                camHelper.SetBlurStrength(9);
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(frame.GetPixel(32, 24), result.GetPixel(32, 24));
                    var blurred = result.GetPixel(4, 4); // blue and black checks averaged
                    Assert.InRange(blurred.B, 40, 215);
                    Assert.True(blurred.R < 10 && blurred.G < 10);
                }

                // No SetBackgroundType call comes first: the asserts expect a colour alone to
                // replace the blur.
                camHelper.SetBackgroundColor("#FF8000");
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(frame.GetPixel(32, 24), result.GetPixel(32, 24));
                    Assert.Equal(Orange.ToArgb(), result.GetPixel(4, 4).ToArgb());
                }

                camHelper.SetBackgroundType(BackgroundType.Custom);
                camHelper.SetBackgroundImage(image);
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(frame.GetPixel(32, 24), result.GetPixel(32, 24));
                    Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), result.GetPixel(4, 4).ToArgb());
                }
            }
        }

        [Fact]
        public void LightingAndBeautify_ChangeThePerson()
        {
            using (var camHelper = new CamHelper.CamHelper(false))
            using (var frame = Frame())
            {
                camHelper.SetModel(SegmentationModelType.RVM, Rvm(TestFolders.Make()));
                camHelper.SetBackgroundColor("#FF8000");
                var person = frame.GetPixel(32, 24);

                // Expected to turn the lime check (0,255,0) into (10,255,10): red and blue rise by
                // 10, and green is already full.
                camHelper.SetAutoLighting(true);
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(Color.FromArgb(10, 255, 10).ToArgb(), result.GetPixel(32, 24).ToArgb());
                }

                camHelper.SetAutoLighting(false);
                // Lighting goes off first so that beautify acts alone; smoothing mixes the lime
                // and white checks, which changes the person pixel.
                camHelper.SetBeautify(true);
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.NotEqual(person.ToArgb(), result.GetPixel(32, 24).ToArgb()); // green and white checks smoothed
                    Assert.Equal(Orange.ToArgb(), result.GetPixel(4, 4).ToArgb());
                }
            }
        }

        [Fact]
        public void SetModel_WithoutTheModelFileThrowsAndFramesPassUnchanged()
        {
            using (var camHelper = new CamHelper.CamHelper(false))
            using (var frame = Frame())
            {
                // Without a path, SetModel is expected to throw; with no model loaded, the colour
                // set next does nothing and (4,4) keeps the frame's blue.
                Assert.Throws<FileNotFoundException>(() => camHelper.SetModel(SegmentationModelType.PPHumanSeg));
                camHelper.SetBackgroundColor("#FF8000");
                using (var result = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(frame.GetPixel(4, 4), result.GetPixel(4, 4));
                }
            }
        }

        [Fact]
        public void Example_WritesTheImageWithTheColourBackground()
        {
            var dir = TestFolders.Make();
            var input = Path.Combine(dir, "in.png");
            var output = Path.Combine(dir, "out.png");
            using (var frame = Frame()) frame.Save(input, ImageFormat.Png);

            // The arguments are model type, model path, input, output and colour; exit code 0 is
            // asserted before the output is read.
            int code = TestFolders.Run(TestFolders.Built("CamHelperExample.exe"), $"PPHumanSeg \"{PPHumanSeg(dir)}\" \"{input}\" \"{output}\" #FF8000", dir);

            Assert.Equal(0, code);
            using (var result = new Bitmap(output))
            {
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), result.GetPixel(32, 24).ToArgb());
                Assert.Equal(Orange.ToArgb(), result.GetPixel(4, 4).ToArgb());
            }
        }

        /// <summary>64x48: a person (x 16..47, y 12..35) in green and white checks, elsewhere blue and black checks.</summary>
        private static Bitmap Frame()
        {
            var frame = new Bitmap(64, 48);
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The checks are 2x2: (4,4) gives 2+2=4, which is even, so blue; (32,24) gives
                    // 16+12=28, also even, so lime inside the person area.
                    bool even = (x / 2 + y / 2) % 2 == 0;
                    bool person = x >= 16 && x < 48 && y >= 12 && y < 36;
                    frame.SetPixel(x, y, person ? (even ? Color.Lime : Color.White) : (even ? Color.Blue : Color.Black));
                }
            }
            return frame;
        }

        // ONNX files written as protobuf: pha / foreground = the green channel (Slice of channel 1).
        private const int Float = 1, Int64 = 7, Float16 = 10;

        /// <summary>
        /// Input src is float16 1x3x48x64, the frame's size, next to a float downsample_ratio.
        /// Output pha, 1x1x48x64, is src sliced on axis 1 from 1 to 2, the green channel. The
        /// GraphProto fields are 1 node, 5 initializer, 11 input and 12 output.
        /// </summary>
        private static string Rvm(string dir)
        {
            var graph = new List<byte[]>
            {
                Node("Slice", "pha", "src", "one", "two", "one"), Constant("one", 1), Constant("two", 2),
                Value(11, "src", Float16, 1, 3, 48, 64), Value(11, "downsample_ratio", Float, 1), Value(12, "pha", Float16, 1, 1, 48, 64),
            };
            // Four recurrent states, r1i to r4i, each 1x1x1x1, which Identity passes straight
            // through to r1o to r4o.
            for (int i = 1; i <= 4; i++)
            {
                graph.Add(Node("Identity", $"r{i}o", $"r{i}i"));
                graph.Add(Value(11, $"r{i}i", Float16, 1, 1, 1, 1));
                graph.Add(Value(12, $"r{i}o", Float16, 1, 1, 1, 1));
            }
            return Model(Path.Combine(dir, "RVM.onnx"), graph.ToArray());
        }

        internal static string PPHumanSeg(string dir)
        {
            // Channels 0..1 of the RGB input: channel 1 (green) is the foreground probability.
            return Model(Path.Combine(dir, "PPHumanSeg.onnx"), Node("Slice", "out", "x", "zero", "two", "one"),
                Constant("zero", 0), Constant("one", 1), Constant("two", 2),
                Value(11, "x", Float, 1, 3, 224, 398), Value(12, "out", Float, 1, 2, 224, 398));
        }

        /// <summary>
        /// ModelProto field 1 is ir_version, field 8 an opset_import with the version as its field
        /// 2 and the domain left as the default, and field 7 the graph.
        /// </summary>
        private static string Model(string path, params byte[][] graph)
        {
            // ModelProto: ir_version 7, opset 13, graph.
            File.WriteAllBytes(path, Number(1, 7).Concat(Message(8, Number(2, 13))).Concat(Message(7, graph)).ToArray());
            return path;
        }

        /// <summary>
        /// NodeProto holds the inputs (field 1) in order, then the output (2) and op_type (4).
        /// Slice reads data, starts, ends and axes in that order, so inputs src, one, two, one take
        /// channel 1 only.
        /// </summary>
        private static byte[] Node(string op, string output, params string[] inputs)
        {
            return Message(1, inputs.Select(i => Text(1, i)).Concat(new[] { Text(2, output), Text(4, op) }).ToArray());
        }

        /// <summary>
        /// A one-element int64 TensorProto used as a graph initializer: dims [1], data_type 7,
        /// int64_data [value] and name, in fields 1, 2, 7 and 8.
        /// </summary>
        private static byte[] Constant(string name, long value)
        {
            return Message(5, Number(1, 1), Number(2, Int64), Number(7, value), Text(8, name));
        }

        /// <summary>
        /// ValueInfoProto holds the name, then a type whose tensor_type has an elem_type and a
        /// shape of dim_value dims. Field 11 adds it as a graph input and 12 as an output;
        /// elementType takes the ONNX codes 1 float, 7 int64 and 10 float16.
        /// </summary>
        private static byte[] Value(int field, string name, int elementType, params long[] dims)
        {
            var shape = Message(2, dims.Select(d => Message(1, Number(1, d))).ToArray());
            return Message(field, Text(1, name), Message(2, Message(1, Number(1, elementType), shape)));
        }

        /// <summary>
        /// The tag is the field shifted left by 3 with wire type 0, so Number(1, 7) gives 0x08
        /// 0x07; a negative value cast to ulong takes ten bytes, as protobuf encodes int64.
        /// </summary>
        private static byte[] Number(int field, long value)
        {
            return Varint((ulong)(field << 3)).Concat(Varint((ulong)value)).ToArray();
        }

        private static byte[] Text(int field, string text)
        {
            return Message(field, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Wire type 2 writes the tag, the body length, then the body, so Text(1, "x") gives 0x0A
        /// 0x01 0x78.
        /// </summary>
        private static byte[] Message(int field, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return Varint((ulong)(field << 3 | 2)).Concat(Varint((ulong)body.Length)).Concat(body).ToArray();
        }

        /// <summary>
        /// Seven bits go in each byte, lowest first, with the high bit set while more bytes follow:
        /// 300 gives 0xAC 0x02. The do-while writes 0 as a single 0x00 byte.
        /// </summary>
        private static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Add((byte)(value & 0x7F | (value > 0x7F ? 0x80UL : 0)));
                value >>= 7;
            }
            while (value != 0);
            return bytes.ToArray();
        }
    }
}
