/*
 * Applies a chosen filter effect to a bitmap on the GPU through SharpDX Toolkit, running each job
 * on a thread-pool thread. All state is static and shared: one device, a render target and a
 * source texture sized to the last loaded bitmap, a sprite batch, and effects cached per filter.
 * ApplyFilter uploads the bitmap only when its key differs from the last one (see CreateKey and
 * NeedSource). It then renders the texture through the filter's effect into the target, reads the
 * pixels back into the same bitmap and calls done. A new job is refused while isRendering is set,
 * and Clear releases everything so the next ApplyFilter rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SharpDX.Toolkit.Graphics;
using System.Windows.Media.Imaging;
using System.Threading;

namespace VKCamera.Common
{
    public class FilterStage
    {
        #region Private variables
        /// <summary>
        /// Key of the pixels now held in texture; null means the next ApplyFilter must upload its
        /// bitmap again.
        /// </summary>
        private static string lastTextureKey = null;
        /// <summary>
        /// Set before a job is queued and reset at its end; Clear and ApplyFilter return false
        /// while it is set.
        /// </summary>
        private static bool isRendering = false;

        private static GraphicsDevice device;
        /// <summary>
        /// Created in LoadTexture with the bitmap's size and bound as the device's render target.
        /// </summary>
        private static RenderTarget2D target;
        private static Texture2D texture;
        private static SpriteBatch batch;

        /// <summary>
        /// Keyed by the Filter value as int; a new effect is added only after its resources loaded.
        /// </summary>
        private static Dictionary<int, Effect> cachedEffects;
        #endregion

        #region Public properties
        public static bool IsRendering { get { return isRendering; } }
        #endregion

        #region Filter channel
            #region Public methods
            /// <summary>
            /// Queues the release of every GPU object and of the Effects caches, or returns false
            /// without doing anything if a job is running. The work runs on a thread-pool thread,
            /// so IsRendering stays true until it ends.
            /// </summary>
            public static bool Clear()
            {
                if (isRendering)
                    return false;

                isRendering = true;
                ThreadPool.QueueUserWorkItem(
                (t) =>
                {
                    // Forgetting the key makes the next ApplyFilter upload its bitmap into a newly
                    // created texture.
                    lastTextureKey = null;

                    try
                    {
                        // Target, texture, batch and effects are made on the device, so they are
                        // released before the device itself.
                        if (batch != null)
                            batch.Dispose();
                        if (cachedEffects != null)
                            foreach (Effect effect in cachedEffects.Values)
                                effect.Dispose();
                        batch = null;
                        cachedEffects = null;
                        ClearTarget();
                        ClearDevice();

                        Effects.ClearLastFilterData();
                        Effects.ClearCachedResources();
                    }
                    catch (Exception e)
                    {
                    }

                    // Reached even when releasing throws, because the catch above swallows the
                    // exception.
                    isRendering = false;
                });

                return true;
            }

            

            /// <summary>
            /// Builds the key that NeedSource compares, so an equal key means the uploaded texture
            /// can be reused. The format is name and underscore, width x height, each crop value
            /// followed by a comma (or 0 when null), then _0 if enhanced or _1 if not. For example
            /// "img", 640, 480, {1,2}, true gives img_640x480[1,2,_0], and null, 640, 480, null,
            /// false gives 640x480[0_1].
            /// </summary>
            public static String CreateKey(String uniqueName, int w, int h, int[] cropData, bool enhanced)
            {
                StringBuilder builder = new StringBuilder();

                if (uniqueName != null)
                {
                    builder.Append(uniqueName);
                    builder.Append('_');
                }

                builder.Append(w);
                builder.Append('x');
                builder.Append(h);
                builder.Append('[');

                if (cropData == null)
                    builder.Append('0');
                else
                {
                    foreach (int c in cropData)
                    {
                        builder.Append(c);
                        builder.Append(',');
                    }
                }

                builder.Append('_');

                if (enhanced)
                    builder.Append('0');
                else
                    builder.Append('1');

                builder.Append(']');

                return builder.ToString();
            }

            public static bool NeedSource(String textureKey)
            {
                // A null last key, after Clear or before any load, always needs a source; keys are
                // compared with case-sensitive string Equals.
                return lastTextureKey == null ||
                       !lastTextureKey.Equals(textureKey);
            }

            /// <summary>
            /// Returns false at once if a job is running, throws for a null key or done callback,
            /// and otherwise queues the job and returns true. The result arrives later on a
            /// thread-pool thread: done gets the same bitmap with its Pixels overwritten by the
            /// filtered image, or error, which may be null, gets the failing step.
            /// </summary>
            public static bool ApplyFilter(WriteableBitmap bitmap, String textureKey, Filter filter, Action<WriteableBitmap> done, Action<FilterError> error)
            {
                if (isRendering)
                    return false;

                if (textureKey == null)
                    throw new ArgumentException("Empty TextureKey passed");

                if (done == null)
                    throw new ArgumentException("Empty Done callback passed");

                isRendering = true;

                ThreadPool.QueueUserWorkItem(
                (t) =>
                {
                    // Upload only when the key changed; otherwise the texture from an earlier call
                    // is rendered and bitmap serves only as the destination.
                    if (NeedSource(textureKey))
                    {
                        if (LoadTexture(bitmap))
                            lastTextureKey = textureKey;
                        else
                        {
                            if (error != null)
                                error(FilterError.TextureLoad);

                            // The flag must also be cleared on this early return, or every later
                            // call would be refused.
                            isRendering = false;
                            return;
                        }
                    }

                    if (Render(bitmap, filter))
                    {
                        try
                        {
                            // Reads the rendered target back into the bitmap's own pixel array; a
                            // read that throws is reported as ResultLoad.
                            target.GetData<int>(bitmap.Pixels);
                            try
                            {
                                // An exception thrown by done is caught here first, so it is
                                // reported as CallbackInvoke rather than ResultLoad.
                                done(bitmap);
                            }
                            catch (Exception e)
                            {
                                if (error != null)
                                    error(FilterError.CallbackInvoke);
                            }
                        }
                        catch (Exception e)
                        {
                            if (error != null)
                                error(FilterError.ResultLoad);
                        }
                    }
                    else if (error != null)
                        error(FilterError.TextureRender);

                    isRendering = false;
                });

                return true;
            }
            #endregion

            #region Internal methods
            private static void ClearDevice()
            {
                if (device != null)
                {
                    device.Dispose();
                    device = null;
                }
            }

            private static void ClearTarget()
            {
                if (texture != null)
                {
                    texture.Dispose();
                    texture = null;
                }

                if (target != null)
                {
                    target.Dispose();
                    target = null;
                }
            }

            /// <summary>
            /// Creates the device on first use, recreates target and texture when the size check
            /// fails, then copies the bitmap's pixels into texture. Returns false for a null bitmap
            /// or on any exception.
            /// </summary>
            private static bool LoadTexture(WriteableBitmap bitmap)
            {
                if (bitmap == null)
                    return false;

                try
                {
                    if (device == null)
                        device = GraphicsDevice.New();

                    if (target == null ||
                        target.Width != bitmap.PixelWidth ||
                        texture.Height != bitmap.PixelHeight)
                    {
                        ClearTarget();

                        target = RenderTarget2D.New(device, bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.B8G8R8A8.UNorm, TextureFlags.RenderTarget | TextureFlags.ShaderResource);
                        texture = Texture2D.New(device, bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.B8G8R8A8.UNorm, TextureFlags.ShaderResource);

                        // Binding happens only when the target is recreated, and it stays in place
                        // for later renders.
                        device.SetRenderTargets(target);
                    }

                    // One int per pixel fills the 4-byte B8G8R8A8 texel of the texture.
                    texture.SetData<int>(bitmap.Pixels);

                    return true;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            /// <summary>
            /// Draws texture at the origin with a white tint through the filter's effect into the
            /// bound target. Returns false if no effect is available or if drawing throws.
            /// </summary>
            private static bool Render(WriteableBitmap bitmap, Filter filter)
            {
                try
                {
                    Effect effect = GetFilterEffect(filter);
                    if (effect == null)
                        return false;

                    // Created once on first render and reused until Clear disposes it.
                    if (batch == null)
                        batch = new SpriteBatch(device, 1024 * 2);

                    // Deferred mode submits the draw at End, with the effect applied to it.
                    batch.Begin(SpriteSortMode.Deferred, effect);
                    batch.Draw(texture, SharpDX.Vector2.Zero, SharpDX.Color.White);
                    batch.End();

                    return true;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            /// <summary>
            /// For a cached filter, reloads its resources through Effects.LoadEffectResources on
            /// every call and returns the effect, or null if that fails while the effect stays
            /// cached. Otherwise builds a new effect from LoadEffect's data and caches it only
            /// after its resources load, returning null if the data is missing or loading fails.
            /// </summary>
            private static Effect GetFilterEffect(Filter filter)
            {
                if (cachedEffects == null)
                    cachedEffects = new Dictionary<int, Effect>();

                if (cachedEffects.ContainsKey((int)filter))
                {
                    Effect effect = cachedEffects[(int)filter];
                    if (Effects.LoadEffectResources(device, effect, filter))
                        return effect;
                    return null;
                }

                EffectData data = LoadEffect(filter);
                if (data == null)
                    return null;

                Effect e = CreateEffect(filter, data);

                if (Effects.LoadEffectResources(device, e, filter))
                {
                    cachedEffects.Add((int)filter, e);
                    return e;
                }

                return null;
            }

            private static Effect CreateEffect(Filter filter, EffectData data)
            {
                return new Effect(device, data);
            }

            /// <summary>
            /// Maps each Filter to the Effects getter for its data; an undefined enum value falls
            /// through and returns null.
            /// </summary>
            private static EffectData LoadEffect(Filter filter)
            {
                switch (filter)
                {
                    case Filter.Normal:
                        return Effects.GetNormal();
                    case Filter.Pro:
                        return Effects.GetPro();
                    case Filter.Horus:
                        return Effects.GetHorus();
                    case Filter.Latona:
                        return Effects.GetLatona();
                    case Filter.Aurora:
                        return Effects.GetAurora();
                    case Filter.Liber:
                        return Effects.GetLiber();
                    case Filter.Zaria:
                        return Effects.GetZaria();
                    case Filter.Vesta:
                        return Effects.GetVesta();
                    case Filter.Fortuna:
                        return Effects.GetFortuna();
                    case Filter.Nox:
                        return Effects.GetNox();
                    case Filter.Veles:
                        return Effects.GetVeles();
                    case Filter.Minerva:
                        return Effects.GetMinerva();
                    case Filter.Luna:
                        return Effects.GetLuna();
                    case Filter.Iris:
                        return Effects.GetIris();
                    case Filter.Terra:
                        return Effects.GetTerra();
                    case Filter.Genius:
                        return Effects.GetGenius();
                    case Filter.Vesper:
                        return Effects.GetVesper();
                    case Filter.Mitra:
                        return Effects.GetMitra();
                    case Filter.Diana:
                        return Effects.GetDiana();
                }

                return null;
            }
            #endregion
        #endregion
    }
}
