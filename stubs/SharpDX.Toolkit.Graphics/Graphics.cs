// Stand-in for the SharpDX Toolkit renderer (SharpDX.Toolkit.Graphics, Direct3D 11), which is not
// served and cannot run here. Only the members VKCamera.Common calls. There is no GPU: textures keep
// their pixels in memory, an effect's shader is never run, and SpriteBatch.End copies each queued
// sprite's texture into the device's bound render target unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SharpDX.Toolkit.Graphics
{
    /// <summary>
    /// All resources share the dispose check in GraphicsResource, which also fails once their
    /// device is disposed. Dispose here only sets that flag and frees nothing, where SharpDX
    /// releases the native object. PixelFormat carries no format, so every texture is four bytes a
    /// pixel, unlike SharpDX, where the format sets the pixel size.
    /// </summary>
    public struct PixelFormat
    {
        public static class B8G8R8A8
        {
            public static readonly PixelFormat UNorm = new PixelFormat();
        }
    }

    [Flags]
    public enum TextureFlags
    {
        ShaderResource = 1,
        RenderTarget = 2
    }

    public enum SpriteSortMode
    {
        Deferred
    }

    /// <summary>
    /// Something made on a device: unusable once it or its device is disposed.
    /// </summary>
    public abstract class GraphicsResource : IDisposable
    {
        private bool disposed;

        protected GraphicsResource(GraphicsDevice device)
        {
            GraphicsDevice = device;
            if (device != null)
                device.CheckAlive();
        }

        public GraphicsDevice GraphicsDevice { get; private set; }

        internal void CheckAlive()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            if (GraphicsDevice != null)
                GraphicsDevice.CheckAlive();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public class GraphicsDevice : GraphicsResource
    {
        private GraphicsDevice() : base(null)
        {
        }

        internal RenderTarget2D RenderTarget { get; private set; }

        public static GraphicsDevice New()
        {
            return new GraphicsDevice();
        }

        public void SetRenderTargets(RenderTarget2D target)
        {
            CheckAlive();
            RenderTarget = target;
        }
    }

    public class Texture2D : GraphicsResource
    {
        private readonly byte[] pixels;

        protected Texture2D(GraphicsDevice device, int width, int height) : base(device)
        {
            Width = width;
            Height = height;
            pixels = new byte[width * height * 4];
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// format and flags are ignored here, while SharpDX creates the texture with that format
        /// and those bind flags.
        /// </summary>
        public static Texture2D New(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags flags)
        {
            return new Texture2D(device, width, height);
        }

        public static Texture2D New<T>(GraphicsDevice device, int width, int height, PixelFormat format, T[] textureData, TextureFlags flags = TextureFlags.ShaderResource) where T : struct
        {
            Texture2D texture = new Texture2D(device, width, height);
            texture.SetData(textureData);
            return texture;
        }

        public void SetData<T>(T[] data) where T : struct
        {
            PixelBytes(data).CopyTo(pixels);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            pixels.CopyTo(PixelBytes(data));
        }

        /// <summary>
        /// The bytes of data, which must hold exactly this texture's pixels.
        /// </summary>
        private Span<byte> PixelBytes<T>(T[] data) where T : struct
        {
            CheckAlive();
            Span<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan());
            if (bytes.Length != pixels.Length)
                throw new ArgumentException("Data size does not match the texture size");
            return bytes;
        }

        /// <summary>
        /// Copies this texture into another at (x, y), clipped to the destination.
        /// </summary>
        internal void CopyTo(Texture2D destination, int x, int y)
        {
            CheckAlive();
            destination.CheckAlive();
            int left = Math.Max(0, -x), right = Math.Min(Width, destination.Width - x);
            if (right <= left)
                return;
            for (int row = Math.Max(0, -y); row < Height && row + y < destination.Height; row++)
                Array.Copy(pixels, (row * Width + left) * 4, destination.pixels, ((row + y) * destination.Width + x + left) * 4, (right - left) * 4);
        }
    }

    public class RenderTarget2D : Texture2D
    {
        private RenderTarget2D(GraphicsDevice device, int width, int height) : base(device, width, height)
        {
        }

        public static new RenderTarget2D New(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags flags)
        {
            return new RenderTarget2D(device, width, height);
        }
    }

    /// <summary>
    /// A compiled effect's bytes, kept as loaded.
    /// </summary>
    public class EffectData
    {
        private EffectData(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; private set; }

        public static EffectData Load(Stream stream)
        {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            return new EffectData(memory.ToArray());
        }
    }

    public class EffectParameter
    {
        private readonly Effect effect;
        private object resource;

        internal EffectParameter(Effect effect)
        {
            this.effect = effect;
        }

        public void SetResource<T>(T resource)
        {
            effect.CheckAlive();
            this.resource = resource;
        }

        public T GetResource<T>() where T : class
        {
            effect.CheckAlive();
            return resource as T;
        }
    }

    public class EffectParameterCollection
    {
        private readonly Effect effect;
        private readonly Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection(Effect effect)
        {
            this.effect = effect;
        }

        /// <summary>
        /// The shader's parameters can't be read from its bytecode here, so any name is one.
        /// </summary>
        public EffectParameter this[string name]
        {
            get
            {
                EffectParameter parameter;
                if (!parameters.TryGetValue(name, out parameter))
                    parameters[name] = parameter = new EffectParameter(effect);
                return parameter;
            }
        }
    }

    public class Effect : GraphicsResource
    {
        /// <summary>
        /// data is ignored, unlike SharpDX, which builds the effect's shaders from its bytecode.
        /// </summary>
        public Effect(GraphicsDevice device, EffectData data) : base(device)
        {
            Parameters = new EffectParameterCollection(this);
        }

        public EffectParameterCollection Parameters { get; private set; }
    }

    public class SpriteBatch : GraphicsResource
    {
        private readonly List<Tuple<Texture2D, int, int>> sprites = new List<Tuple<Texture2D, int, int>>();
        private Effect effect;

        public SpriteBatch(GraphicsDevice device, int maxBatchSize) : base(device)
        {
        }

        /// <summary>
        /// The effect of the last batch drawn, so a test can see what reached its parameters.
        /// </summary>
        public static Effect LastEffect { get; private set; }

        public void Begin(SpriteSortMode sortMode, Effect effect)
        {
            CheckAlive();
            if (effect != null)
                effect.CheckAlive();
            this.effect = effect;
            sprites.Clear();
        }

        /// <summary>
        /// color is ignored and the position is cut to whole pixels, where SharpDX's SpriteBatch
        /// tints the sprite and draws it at the exact position.
        /// </summary>
        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            CheckAlive();
            sprites.Add(Tuple.Create(texture, (int)position.X, (int)position.Y));
        }

        public void End()
        {
            CheckAlive();
            RenderTarget2D target = GraphicsDevice.RenderTarget;
            foreach (Tuple<Texture2D, int, int> sprite in sprites)
                sprite.Item1.CopyTo(target, sprite.Item2, sprite.Item3);
            sprites.Clear();
            LastEffect = effect;
        }
    }
}
