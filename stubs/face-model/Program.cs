// STAND-IN, not a real face model. Writes face_detection_yunet_2023mar.onnx beside this file:
// an ONNX graph with YuNet's input and outputs (cls_8/16/32, obj_8/16/32, bbox_8/16/32) that
// scores bright regions as faces, so the program's own detection, tracking and effects run on
// it. The real model file, put in its place, detects real faces.
//
// Per stride s: AveragePool(s) -> 1x1 Conv to one channel -> Sigmoid as cls_s and obj_s, and a
// 1x1 Conv with zero weights whose bias (0.5, 0.5, ln 2, ln 2) puts a 2s x 2s box on the cell's
// centre -> Transpose to [1, H/s, W/s, 4] as bbox_s. The protobuf is written by hand.
using System.Text;

const float K = 20f; // white (255) scores sigmoid(5) = 0.993, grey 128 sigmoid(-4.96) = 0.007
var nodes = new List<byte[]>();
var inits = new List<byte[]>();
var outs = new List<byte[]>();
inits.Add(Tensor("w_score", new long[] { 1, 3, 1, 1 }, Enumerable.Repeat(K / 765f, 3).ToArray()));
inits.Add(Tensor("b_score", new long[] { 1 }, new[] { -0.75f * K }));
inits.Add(Tensor("w_box", new long[] { 4, 3, 1, 1 }, new float[12]));
inits.Add(Tensor("b_box", new long[] { 4 }, new[] { 0.5f, 0.5f, MathF.Log(2), MathF.Log(2) }));
foreach (int s in new[] { 8, 16, 32 })
{
    nodes.Add(Node("AveragePool", new[] { "input" }, $"pool_{s}", Ints("kernel_shape", s, s), Ints("strides", s, s)));
    nodes.Add(Node("Conv", new[] { $"pool_{s}", "w_score", "b_score" }, $"score_{s}"));
    nodes.Add(Node("Sigmoid", new[] { $"score_{s}" }, $"cls_{s}"));
    nodes.Add(Node("Sigmoid", new[] { $"score_{s}" }, $"obj_{s}"));
    nodes.Add(Node("Conv", new[] { $"pool_{s}", "w_box", "b_box" }, $"box_{s}"));
    nodes.Add(Node("Transpose", new[] { $"box_{s}" }, $"bbox_{s}", Ints("perm", 0, 2, 3, 1)));
}
foreach (var prefix in new[] { "cls", "obj", "bbox" })
    foreach (int s in new[] { 8, 16, 32 })
        outs.Add(Value($"{prefix}_{s}", "1", "h", "w", "c"));

var graph = Concat(nodes.Select(n => Field(1, n)).Concat(new[] { Field(2, "stand_in_face") })
    .Concat(inits.Select(t => Field(5, t))).Concat(new[] { Field(11, Value("input", "1", "3", "H", "W")) })
    .Concat(outs.Select(o => Field(12, o))));
var model = Concat(Varint(1, 7), Field(2, "talrelia-stand-in"), Field(7, graph), Field(8, Concat(Field(1, ""), Varint(2, 13))));
string path = Path.Combine(args.Length > 0 ? args[0] : ".", "face_detection_yunet_2023mar.onnx");
File.WriteAllBytes(path, model);
Console.WriteLine($"{path}: {model.Length} bytes");

static byte[] Concat(params IEnumerable<byte[]> parts) => parts.SelectMany(p => p).ToArray();
static byte[] Raw(ulong v) { var b = new List<byte>(); do { byte x = (byte)(v & 0x7F); v >>= 7; b.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0); return b.ToArray(); }
static byte[] Varint(int field, long v) => Concat(Raw((ulong)(field << 3)), Raw((ulong)v));
static byte[] Field(int field, object value)
{
    byte[] data = value as byte[] ?? Encoding.UTF8.GetBytes((string)value);
    return Concat(Raw((ulong)(field << 3 | 2)), Raw((ulong)data.Length), data);
}
// AttributeProto: name, ints (8), type INTS (20 = 7)
static byte[] Ints(string name, params long[] v) => Concat(new[] { Field(1, name) }.Concat(v.Select(x => Varint(8, x))).Append(Varint(20, 7)));
// NodeProto: input (1), output (2), op_type (4), attribute (5)
static byte[] Node(string op, string[] inputs, string output, params byte[][] attrs) =>
    Concat(inputs.Select(i => Field(1, i)).Append(Field(2, output)).Append(Field(4, op)).Concat(attrs.Select(a => Field(5, a))));
// TensorProto: dims (1), data_type FLOAT (2 = 1), name (8), raw_data (9, little-endian floats)
static byte[] Tensor(string name, long[] dims, float[] data) =>
    Concat(dims.Select(d => Varint(1, d)).Append(Varint(2, 1)).Append(Field(8, name)).Append(Field(9, data.SelectMany(BitConverter.GetBytes).ToArray())));
// ValueInfoProto: name (1), type (2) -> tensor_type (1) -> elem_type FLOAT (1), shape (2) -> dim (1):
// a number as dim_value (1), a letter as dim_param (2)
static byte[] Value(string name, params string[] dims) => Concat(Field(1, name), Field(2, Field(1, Concat(Varint(1, 1),
    Field(2, Concat(dims.Select(d => Field(1, long.TryParse(d, out var n) ? Varint(1, n) : Field(2, d))).ToArray()))))));
