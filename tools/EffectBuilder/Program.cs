/*
 * Compiles effect descriptions into MonoGame effect .xnb files. Main deserializes each JSON
 * description, WriteEffect serializes it and its GLSL sources into an MGFX byte stream, and
 * WrapXnb places that stream inside an XNB container in the output folder. Descriptions refer to
 * their own parts by position: buffers list parameter names, shaders list buffer indices, and the
 * single pass picks its vertex and pixel shaders by index into Shaders. Registers sets both a
 * buffer's size and each parameter's offset, so offsets follow the order of a buffer's Parameters
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;

namespace EffectBuilder
{
    /// <summary>
    /// Build tool: turns each effect description (.json) and its GLSL into an Effect .xnb that
    /// MonoGame's DesktopGL ContentManager loads. Usage: EffectBuilder OUTDIR DESCRIPTION...
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Elements of 0 marks a non-array. Rows and Columns set both the register count and how
        /// many zero default values are written.
        /// </summary>
        class Parameter
        {
            public string Name { get; set; }
            public EffectParameterClass Class { get; set; }
            public EffectParameterType Type { get; set; }
            public int Rows { get; set; }
            public int Columns { get; set; }
            public int Elements { get; set; }
        }

        class Buffer
        {
            public string Name { get; set; }
            public List<string> Parameters { get; set; }
        }

        class Sampler
        {
            public string Name { get; set; }
            public int Slot { get; set; }
            public string Parameter { get; set; }
        }

        class Attribute
        {
            public string Name { get; set; }
            public VertexElementUsage Usage { get; set; }
        }

        /// <summary>
        /// Define is text placed before the GLSL file's contents when they are embedded. Buffers
        /// holds indices into Description.Buffers, and each index is written as a byte.
        /// </summary>
        class Shader
        {
            public bool Vertex { get; set; }
            public string File { get; set; }
            public string Define { get; set; } = "";
            public List<int> Buffers { get; set; } = new List<int>();
            public List<Sampler> Samplers { get; set; } = new List<Sampler>();
            public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        }

        /// <summary>
        /// Vertex and Pixel are indices into Description.Shaders. Additive adds the blend block
        /// after them.
        /// </summary>
        class Pass
        {
            public int Vertex { get; set; }
            public int Pixel { get; set; }
            public bool Additive { get; set; }
        }

        class Description
        {
            public List<Parameter> Parameters { get; set; }
            public List<Buffer> Buffers { get; set; }
            public List<Shader> Shaders { get; set; }
            public Pass Pass { get; set; }
        }

        /// <summary>
        /// args[0] is the output folder and every later argument is a description. Each output is
        /// named after its description, so a.json becomes OUTDIR/a.xnb, and shader files are
        /// resolved against the description's own folder. The string enum converter lets enum
        /// values be given by name. With no arguments args[0] throws, and any failure escapes Main
        /// rather than returning non-zero.
        /// </summary>
        static int Main(string[] args)
        {
            JsonSerializerOptions options = new JsonSerializerOptions();
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            Directory.CreateDirectory(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                Description effect = JsonSerializer.Deserialize<Description>(File.ReadAllText(args[i]), options);
                byte[] mgfx = WriteEffect(effect, Path.GetDirectoryName(args[i]));
                File.WriteAllBytes(Path.Combine(args[0], Path.GetFileNameWithoutExtension(args[i]) + ".xnb"), WrapXnb(mgfx));
            }
            return 0;
        }

        /// <summary>
        /// The 16-byte registers a parameter takes: one a scalar or vector, one a matrix column.
        /// </summary>
        static int Registers(Parameter p)
        {
            // A 4x4 matrix takes 4 registers, and a vector with Rows 1 and Elements 3 takes 1 * 3
            // = 3. Elements 0 still counts as one.
            int each = p.Class == EffectParameterClass.Matrix ? p.Columns : p.Rows;
            return each * Math.Max(1, p.Elements);
        }

        static byte[] WriteEffect(Description effect, string folder)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            List<string> names = effect.Parameters.ConvertAll(p => p.Name);

            // Each buffer's size in bytes is 16 times the sum of its parameters' registers, and
            // offsets accumulate in list order. A 4x4 matrix then a vector give size 80, with
            // offsets 0 and 64. A name missing from Parameters gives IndexOf -1, and indexing with
            // that throws; a duplicated name resolves to its first entry.
            w.Write(effect.Buffers.Count);
            foreach (Buffer buffer in effect.Buffers)
            {
                int offset = 0;
                w.Write(buffer.Name);
                w.Write((short)(16 * buffer.Parameters.Sum(n => Registers(effect.Parameters[names.IndexOf(n)]))));
                w.Write(buffer.Parameters.Count);
                foreach (string name in buffer.Parameters)
                {
                    w.Write(names.IndexOf(name));
                    w.Write((ushort)offset);
                    offset += 16 * Registers(effect.Parameters[names.IndexOf(name)]);
                }
            }

            w.Write(effect.Shaders.Count);
            foreach (Shader shader in effect.Shaders)
            {
                w.Write(shader.Vertex);
                w.Write(shader.File);
                w.Write("main");
                // BinaryWriter.Write(string) adds a 7-bit length prefix, so names here are
                // length-prefixed UTF-8. The source is instead written as an int byte count
                // followed by the raw bytes.
                byte[] glsl = Encoding.UTF8.GetBytes(shader.Define + File.ReadAllText(Path.Combine(folder, shader.File)));
                w.Write(glsl.Length);
                w.Write(glsl);
                w.Write((byte)shader.Samplers.Count);
                foreach (Sampler sampler in shader.Samplers)
                {
                    // The slot is written twice. The parameter index is cast to byte, so the
                    // referenced parameter must be among the first 256 or the index wraps.
                    w.Write((byte)0);
                    w.Write((byte)sampler.Slot);
                    w.Write((byte)sampler.Slot);
                    w.Write(false);
                    w.Write(sampler.Name);
                    w.Write((byte)names.IndexOf(sampler.Parameter));
                }
                w.Write((byte)shader.Buffers.Count);
                foreach (int buffer in shader.Buffers)
                    w.Write((byte)buffer);
                w.Write((byte)shader.Attributes.Count);
                foreach (Attribute attribute in shader.Attributes)
                {
                    // Each attribute record is its name, its usage as a byte, then a zero byte and
                    // a zero short.
                    w.Write(attribute.Name);
                    w.Write((byte)attribute.Usage);
                    w.Write((byte)0);
                    w.Write((short)0);
                }
            }

            w.Write(effect.Parameters.Count);
            foreach (Parameter parameter in effect.Parameters)
                WriteParameter(w, parameter, false);

            // One technique holding one pass, whose two shader indices come from the description.
            w.Write(1);
            w.Write("Technique1");
            w.Write(0);
            w.Write(1);
            w.Write("Pass1");
            w.Write(0);
            w.Write(effect.Pass.Vertex);
            w.Write(effect.Pass.Pixel);
            w.Write(effect.Pass.Additive);
            if (effect.Pass.Additive)
            {
                // Add, One, One for alpha; blend factor white; Add, One, One for colour; all
                // channels on the four targets; every sample.
                w.Write(new byte[] { 0, 0, 0, 255, 255, 255, 255, 0, 0, 0, 15, 15, 15, 15 });
                w.Write(-1);
            }
            w.Write(false);
            w.Write(false);
            w.Write(Encoding.ASCII.GetBytes("MGFX"));

            // The body is complete before hashing, so the key in the header is computed over every
            // byte that follows it, including the closing MGFX marker.
            byte[] bodyBytes = body.ToArray();
            MemoryStream result = new MemoryStream();
            BinaryWriter r = new BinaryWriter(result);
            r.Write(Encoding.ASCII.GetBytes("MGFX"));
            r.Write((byte)11);
            r.Write((byte)0);
            // The runtime caches effects by this key alone, so each body gets its own.
            r.Write(BitConverter.ToInt32(System.Security.Cryptography.SHA256.HashData(bodyBytes), 0));
            r.Write(bodyBytes);
            return result.ToArray();
        }

        /// <summary>
        /// Arrays recurse: the top-level entry lists Elements nameless copies of itself with
        /// element set. Each copy has no elements of its own, so it writes Rows * Columns zero
        /// floats, while the array entry itself writes none. A 4x4 matrix with Elements 2 thus
        /// yields two records of 16 zeros each. Object parameters get no default values.
        /// </summary>
        static void WriteParameter(BinaryWriter w, Parameter p, bool element)
        {
            w.Write((byte)p.Class);
            w.Write((byte)p.Type);
            w.Write(element ? "" : p.Name);
            w.Write("");
            w.Write(0);
            w.Write((byte)p.Rows);
            w.Write((byte)p.Columns);
            int elements = element ? 0 : p.Elements;
            w.Write(elements);
            for (int i = 0; i < elements; i++)
                WriteParameter(w, p, true);
            w.Write(0);
            if (elements == 0 && p.Class != EffectParameterClass.Object)
                for (int i = 0; i < p.Rows * p.Columns; i++)
                    w.Write(0f);
        }

        /// <summary>
        /// The content is the type-reader table naming MonoGame's EffectReader, then the MGFX bytes
        /// prefixed by their length.
        /// </summary>
        static byte[] WrapXnb(byte[] mgfx)
        {
            MemoryStream content = new MemoryStream();
            BinaryWriter w = new BinaryWriter(content);
            w.Write7BitEncodedInt(1);
            w.Write("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework");
            w.Write(0);
            w.Write7BitEncodedInt(0);
            w.Write7BitEncodedInt(1);
            w.Write(mgfx.Length);
            w.Write(mgfx);

            MemoryStream file = new MemoryStream();
            BinaryWriter f = new BinaryWriter(file);
            // The size field counts the whole file. The four magic bytes, two single bytes and
            // this four-byte size make up the 10 added to the content length.
            f.Write(Encoding.ASCII.GetBytes("XNBd"));
            f.Write((byte)5);
            f.Write((byte)0);
            f.Write((uint)(10 + content.Length));
            f.Write(content.ToArray());
            return file.ToArray();
        }
    }
}
