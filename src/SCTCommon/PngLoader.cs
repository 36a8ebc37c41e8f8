using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace SCTCommon;

/// <summary>
/// Décodeur PNG (non entrelacé, 8 bits, RGB ou RGBA) vers une Texture2D RGBA32,
/// lignes du bas vers le haut comme Unity les range.
/// </summary>
public static class PngLoader
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static Texture2D LoadTexture(byte[] data)
    {
        if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
            throw new InvalidDataException("PNG invalide");
        int width = 0, height = 0, channels = 0;
        using var compressed = new MemoryStream();
        // Chunks: length, type, data, CRC; the image data may be split over several IDAT chunks.
        for (var pos = 8; pos + 8 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos + 8));
                height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos + 12));
                // Colour type 2 is RGB, 6 is RGBA; only 8-bit, non-interlaced images are read.
                channels = data[pos + 17] == 2 ? 3 : data[pos + 17] == 6 ? 4 : 0;
                if (data[pos + 16] != 8 || channels == 0 || data[pos + 20] != 0)
                    throw new NotSupportedException("PNG non pris en charge");
            }
            else if (type == "IDAT")
                compressed.Write(data, pos + 8, length);
            pos += 12 + length;
        }
        if (channels == 0)
            throw new InvalidDataException("PNG sans en-tête");

        compressed.Position = 0;
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
            zlib.CopyTo(inflated);
        var stride = width * channels;
        if (inflated.Length < (stride + 1) * height)
            throw new InvalidDataException("PNG tronqué");
        var raw = inflated.GetBuffer();

        var pixels = new byte[width * height * 4];
        var row = new byte[stride];
        var previous = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
            for (var i = 0; i < stride; i++)
            {
                // a: same channel of the pixel to the left, b: above, c: above left.
                int a = i >= channels ? row[i - channels] : 0;
                int b = previous[i];
                int c = i >= channels ? previous[i - channels] : 0;
                row[i] += (byte)(filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException($"Filtre PNG {filter} inconnu")
                });
            }
            // Unity stores the bottom row first; RGB gets an opaque alpha.
            var start = (height - 1 - y) * width * 4;
            for (var x = 0; x < width; x++)
            {
                for (var k = 0; k < 4; k++)
                    pixels[start + x * 4 + k] = k < channels ? row[x * channels + k] : (byte)255;
            }
            (previous, row) = (row, previous);
        }

        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.LoadRawTextureData(pixels);
        texture.Apply();
        return texture;
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
