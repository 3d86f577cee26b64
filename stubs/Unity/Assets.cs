// Stand-in for Unity's textures, sprites, AssetBundle (a plain-text placeholder format) and audio (no sound device).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        /// <summary>
        /// textureFormat and mipChain are ignored: every texture here holds a single level of
        /// Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data does not match the texture size");
            _pixels = (Color32[])colors.Clone();
        }
        public void Apply() { } // uploads to the GPU in Unity; nothing to upload here
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Only the texture, rect and border are kept. Pivot, pixelsPerUnit, extrude and meshType
        /// are ignored, while a Unity sprite keeps its pivot and pixelsPerUnit as properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    /// <summary>
    /// Placeholder bundle: UTF-8 text, one asset a line: "Sprite &lt;name&gt; &lt;width&gt; &lt;height&gt;" (blank) or
    /// "AudioClip &lt;name&gt;" (silent); '#' lines are comments.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly List<Object> _assets = new();
        public static AssetBundle? LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            try
            {
                foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float N(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                    Object asset = f[0] switch
                    {
                        "Sprite" => Sprite.Create(new Texture2D((int)N(2), (int)N(3)), new Rect(0, 0, N(2), N(3)), new Vector2(.5f, .5f)),
                        "AudioClip" => new AudioClip(),
                        _ => throw new FormatException("unknown asset type " + f[0]),
                    };
                    asset.name = f[1];
                    bundle._assets.Add(asset);
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
            {
                Debug.LogError("Failed to read data for the AssetBundle: " + e.Message);
                return null;
            }
            return bundle;
        }
        public T? LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(a => a && a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().Where(a => a).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) Destroy(a);
            _assets.Clear();
            Destroy(this);
        }
    }

    public sealed class AudioClip : Object { internal AudioClip() { } }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!clip) return;
            string group = outputAudioMixerGroup ? outputAudioMixerGroup!.name : "(none)";
            // No sound is made: the call is only written to the console with clip name, volume and
            // mixer group, where Unity would mix the clip into the audio output.
            Console.WriteLine($"[Audio] PlayOneShot {clip.name} volume {volumeScale.ToString("0.##", CultureInfo.InvariantCulture)} group {group}");
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        internal string _path = "";
    }

    public sealed class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> _groups = new();
        /// <summary>Stand-in-only: a mixer with its groups given as paths, e.g. "Master", "Master/SFX", "Master/SFX/Underwater".</summary>
        public AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name;
            foreach (string p in groupPaths)
                _groups.Add(new AudioMixerGroup { name = p.Split('/').Last(), _path = p });
        }
        // Unity's sub-path match: the group named by the path and everything below it.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
            => _groups.Where(g => ("/" + g._path + "/").Contains("/" + subPath.Trim('/') + "/")).ToArray();
    }
}
