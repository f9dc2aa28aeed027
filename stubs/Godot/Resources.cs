// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): resources, images and textures, and
// the loader of res:// files (PNG through StbImageSharp, written through StbImageWriteSharp; a
// ShaderMaterial .tres with its shader).
using System;
using System.IO;
using System.Text.RegularExpressions;
using StbImageSharp;
using StbImageWriteSharp;

namespace Godot;

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";

    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public class Texture2D : Resource
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    public virtual Image GetImage() => null;
}

public class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image.Copy() };
    public void Update(Image image) => _image = image.Copy();

    public override int GetWidth() => _image.GetWidth();
    public override int GetHeight() => _image.GetHeight();
    public override Image GetImage() => _image.Copy();
}

/// <summary>Pixels are held as RGBA bytes whatever the format; L8 keeps one grey value in each channel.</summary>
public class Image : Resource
{
    public enum Format { L8 = 0, Rgba8 = 5 }

    private int _width;
    private int _height;
    private byte[] _data;

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _data = new byte[width * height * 4] };

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = CreateEmpty(width, height, useMipmaps, format);
        int channels = format == Format.L8 ? 1 : 4;
        for (int i = 0; i < width * height; i++)
        {
            for (int c = 0; c < 4; c++)
                image._data[i * 4 + c] = channels == 1 ? (c == 3 ? (byte)255 : data[i]) : data[i * 4 + c];
        }
        return image;
    }

    internal static Image FromRgba(int width, int height, byte[] rgba) => new() { _width = width, _height = height, _data = rgba };

    internal Image Copy() => FromRgba(_width, _height, (byte[])_data.Clone());

    public int GetWidth() => _width;
    public int GetHeight() => _height;

    public void Fill(Color color)
    {
        for (int i = 0; i < _width * _height; i++)
            Put(i, color);
    }

    /// <summary>
    /// Nothing checks the bounds here. An x past the width lands in the next row, and a pixel
    /// outside the data throws, whereas Godot prints an error and leaves the image unchanged.
    /// </summary>
    public void SetPixel(int x, int y, Color color) => Put(y * _width + x, color);

    /// <summary>Copies srcRect of src to dst; the parts outside either image are clipped, as in Godot.</summary>
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        for (int y = 0; y < srcRect.Size.Y; y++)
        {
            for (int x = 0; x < srcRect.Size.X; x++)
            {
                int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y;
                int dx = dst.X + x, dy = dst.Y + y;
                if (sx < 0 || sy < 0 || sx >= src._width || sy >= src._height || dx < 0 || dy < 0 || dx >= _width || dy >= _height)
                    continue;
                Array.Copy(src._data, (sy * src._width + sx) * 4, _data, (dy * _width + dx) * 4, 4);
            }
        }
    }

    public Error SavePng(string path)
    {
        try
        {
            string file = ResFiles.Globalize(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            using var stream = File.Create(file);
            new ImageWriter().WritePng(_data, _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantWrite;
        }
    }

    private void Put(int index, Color color)
    {
        _data[index * 4] = ToByte(color.R);
        _data[index * 4 + 1] = ToByte(color.G);
        _data[index * 4 + 2] = ToByte(color.B);
        _data[index * 4 + 3] = ToByte(color.A);
    }

    private static byte ToByte(float channel) => (byte)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
}

/// <summary>Where res:// points and how each kind of file loads.</summary>
internal static class ResFiles
{
    private static string _projectDir;

    /// <summary>res:// is the folder that holds MiningGame.csproj, found upward from the program.</summary>
    public static string ProjectDir => _projectDir ??= FindProjectDir(AppContext.BaseDirectory) ?? FindProjectDir(Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory();

    public static string Globalize(string path) =>
        path.StartsWith("res://") ? Path.Combine(ProjectDir, path["res://".Length..]) : path;

    /// <summary>
    /// Each call reads the file again and gives a new object, whereas Godot's loader caches by path
    /// and gives back the same resource.
    /// </summary>
    public static Resource Load(string path)
    {
        string file = Globalize(path);
        if (!File.Exists(file))
        {
            GD.PrintErr($"ERROR: Resource file not found: {path}");
            return null;
        }
        Resource resource = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" => LoadPng(file),
            ".gdshader" => new Shader { Code = File.ReadAllText(file) },
            ".wav" => LoadWav(file),
            ".tres" => LoadShaderMaterial(File.ReadAllText(file)),
            _ => null,
        };
        if (resource != null)
            resource.ResourcePath = path;
        return resource;
    }

    private static Texture2D LoadPng(string file)
    {
        var result = ImageResult.FromMemory(File.ReadAllBytes(file), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return ImageTexture.CreateFromImage(Image.FromRgba(result.Width, result.Height, result.Data));
    }

    /// <summary>Of text resources only a ShaderMaterial loads, with the shader its ext_resource path names.</summary>
    private static ShaderMaterial LoadShaderMaterial(string text)
    {
        var shader = Regex.Match(text, "path=\"(res://[^\"]+\\.gdshader)\"");
        return text.StartsWith("[gd_resource type=\"ShaderMaterial\"") && shader.Success
            ? new ShaderMaterial { Shader = Load(shader.Groups[1].Value) as Shader }
            : null;
    }

    /// <summary>Mix rate and frame count from the RIFF header's fmt and data chunks.</summary>
    private static AudioStreamWav LoadWav(string file)
    {
        var wav = new AudioStreamWav();
        using var reader = new BinaryReader(File.OpenRead(file));
        reader.ReadBytes(12);
        int blockAlign = 1;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string id = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            long next = reader.BaseStream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                reader.ReadInt16();
                reader.ReadInt16();
                wav.MixRate = reader.ReadInt32();
                reader.ReadInt32();
                blockAlign = reader.ReadInt16();
            }
            else if (id == "data")
            {
                wav.Frames = size / Math.Max(1, blockAlign);
            }
            reader.BaseStream.Position = next;
        }
        return wav;
    }

    private static string FindProjectDir(string start)
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "MiningGame.csproj")))
                return dir.FullName;
        }
        return null;
    }
}

public partial class Material : Resource { }
