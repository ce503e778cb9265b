/*
 * Loads each filter's compiled effect from the assembly's embedded resources and uploads the
 * lookup textures some filters need. LoadEffectResources keeps the last filter's table list in
 * lastFilter and lastFilterData. It keeps uploaded textures in cachedResources by name, across
 * filters and calls. ClearLastFilterData makes the next call read the tables again, while
 * ClearCachedResources disposes every uploaded texture. All of this state is static and has no
 * locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SharpDX.Toolkit.Graphics;

namespace VKCamera.Common
{
    partial class Effects
    {
        #region Compiled effects
        /// <summary>
        /// Loads a filter's compiled effect, embedded as Shaders/&lt;name&gt;.tkb; null when it is missing.
        /// </summary>
        private static EffectData LoadCompiledEffect(string name)
        {
            // For "Zaria" the resource name is VKCamera.Common.Shaders.Zaria.tkb, matched
            // case-sensitively. The stream is disposed on return, so EffectData.Load must have
            // read it by then.
            using (Stream stream = typeof(Effects).Assembly.GetManifestResourceStream("VKCamera.Common.Shaders." + name + ".tkb"))
                return stream == null ? null : EffectData.Load(stream);
        }

        /// <summary>
        /// Each getter reads and parses its resource afresh on every call; nothing here caches the
        /// result.
        /// </summary>
        public static EffectData GetNormal()
        {
            return LoadCompiledEffect("Normal");
        }

        public static EffectData GetPro()
        {
            return LoadCompiledEffect("Pro");
        }

        public static EffectData GetHorus()
        {
            return LoadCompiledEffect("Horus");
        }

        public static EffectData GetLatona()
        {
            return LoadCompiledEffect("Latona");
        }

        public static EffectData GetAurora()
        {
            return LoadCompiledEffect("Aurora");
        }

        public static EffectData GetLiber()
        {
            return LoadCompiledEffect("Liber");
        }

        public static EffectData GetZaria()
        {
            return LoadCompiledEffect("Zaria");
        }

        public static EffectData GetVesta()
        {
            return LoadCompiledEffect("Vesta");
        }

        public static EffectData GetFortuna()
        {
            return LoadCompiledEffect("Fortuna");
        }

        public static EffectData GetNox()
        {
            return LoadCompiledEffect("Nox");
        }

        public static EffectData GetVeles()
        {
            return LoadCompiledEffect("Veles");
        }

        public static EffectData GetMinerva()
        {
            return LoadCompiledEffect("Minerva");
        }

        public static EffectData GetLuna()
        {
            return LoadCompiledEffect("Luna");
        }

        public static EffectData GetIris()
        {
            return LoadCompiledEffect("Iris");
        }

        public static EffectData GetTerra()
        {
            return LoadCompiledEffect("Terra");
        }

        public static EffectData GetGenius()
        {
            return LoadCompiledEffect("Genius");
        }

        public static EffectData GetVesper()
        {
            return LoadCompiledEffect("Vesper");
        }

        public static EffectData GetMitra()
        {
            return LoadCompiledEffect("Mitra");
        }

        public static EffectData GetDiana()
        {
            return LoadCompiledEffect("Diana");
        }
        #endregion

        #region Effect resources
        /// <summary>
        /// Null means nothing is memoised, so the first call always fetches; ClearLastFilterData
        /// resets it to null.
        /// </summary>
        private static Filter? lastFilter;
        private static FilterResource[] lastFilterData;
        /// <summary>
        /// Keyed by resource name alone, so a later table whose name is already cached reuses the
        /// first texture, whatever its data.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cachedResources = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Only Zaria has tables. Every other filter yields null, which LoadEffectResources treats
        /// as nothing to bind.
        /// </summary>
        private static FilterResource[] GetFilterResources(Filter filter)
        {
            switch (filter)
            {
                case Filter.Zaria:
                    return GetZariaResources();
            }

            return null;
        }

        /// <summary>
        /// Uploads the filter's lookup tables, once, and binds each to the effect parameter of its
        /// name. A filter with no tables succeeds; a failed upload returns false.
        /// </summary>
        public static bool LoadEffectResources(GraphicsDevice device, Effect effect, Filter filter)
        {
            // A repeat call for the same filter skips GetFilterResources and reuses the list it
            // already holds.
            if (lastFilter != filter)
            {
                lastFilterData = GetFilterResources(filter);
                lastFilter = filter;
            }

            if (lastFilterData == null)
                return true;

            try
            {
                foreach (FilterResource resource in lastFilterData)
                {
                    Texture2D texture;
                    // A texture is made on the device of the first call that needs it and reused
                    // by later calls, whatever device they pass.
                    if (!cachedResources.TryGetValue(resource.name, out texture))
                    {
                        texture = Texture2D.New(device, resource.width, resource.height, PixelFormat.B8G8R8A8.UNorm, resource.data);
                        cachedResources.Add(resource.name, texture);
                    }

                    // Bound on every call, even for a cached texture, since the effect passed in
                    // may be a different one.
                    effect.Parameters[resource.name].SetResource(texture);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, in the upload or the binding, becomes false; textures cached
                // before it stay cached.
                return false;
            }
        }

        public static void ClearLastFilterData()
        {
            // Cached textures survive this, so the next load re-reads the list but reuses any
            // texture already uploaded under a name.
            lastFilter = null;
            lastFilterData = null;
        }

        public static void ClearCachedResources()
        {
            // Effects that had these textures bound still hold them disposed. Because the cache is
            // emptied, the next LoadEffectResources uploads again by name.
            foreach (Texture2D texture in cachedResources.Values)
                texture.Dispose();
            cachedResources.Clear();
        }
        #endregion
    }
}
