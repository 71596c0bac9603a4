/*
 * Maps a text file of KEY VALUE lines onto typed public fields and writes it back. Load first
 * takes Width and Height from the primary screen. It then overrides any field whose key appears in
 * the file, and it keeps keys with no matching field in ExtraLines so that Save can write them out
 * again. Save builds the whole file from the current field values, so any change made between Load
 * and Save is what ends up on disk. Both methods swallow exceptions: Load keeps whatever values it
 * has reached, and Save reports failure through its return value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CaltaZa
{
    // ============================================================
    // client/Config.txt eşlemesi.
    // Format: "TAG<TAB>DEĞER" satırları.
    // Bilinen alanlar tipli alan olarak tutulur, diğer tüm satırlar
    // (örn. GPU_VENDOR_ID, SERVICE_INFO) ExtraLines üzerinden aynen
    // korunur — Config.txt hiçbir alanını kaybetmez.
    // ============================================================
    public class GameConfig
    {
        // Varsayılan çözünürlük = monitörün önerilen çözünürlüğü (native genişlik x
        // native yükseklik).
        public int Width = 1920, Height = 1080, Bpp = 32, Frequency = 60;
        public int SoftwareCursor = 0, ObjectCulling = 1, Visibility = 3, Gamma = 3;
        public float MusicVolume = 0.0f;
        public int VoiceVolume = 0;
        public int IsSaveID = 0;
        public string SaveID = "0";
        public int PreLoadingDelayTime = 20;
        public int DecompressedTexture = 0;
        public int Windowed = 1;
        public int AlwaysViewName = 0;
        public int ShowDamage = 1;
        public int ShowSalesText = 1;
        public int FogModeOn = 0, NightMode = 0, SnowModeOn = 0, SnowTexturesMode = 0, DesertTexturesMode = 0, DogModeOn = 0;
        public int ShowMobLevel = 1, ShowMobAiFlag = 1, EffectHideMode = 0,
                   ShowMoneyLog = 1, ShowKritik = 1, HidePets = 0, HideMounts = 0,
                   HideShaman = 0, ShowRenderTarget = 1, AutoPickup = 0, HideBuff = 0;
        public float ShopNamesRange = 1.0f;
        public int ViewChat = 1, SoftwareTiling = 0, ShadowLevel = 3, FrameValue = 4;
        public float FieldOfView = 30.0f;
        public int GraphicMaskObject = 0, GraphicMaskCloud = 0, GraphicMaskWater = 0, GraphicMaskTree = 0;
        public int StoneScale = 100;
        public float ObjectDist = 25600.0f;

        /// <summary>
        /// Holds every key that has no typed field, under the upper-cased name Load produces.
        /// Because the comparer ignores case, a later line with the same key replaces the earlier
        /// value. Save writes these entries back after the typed fields.
        /// </summary>
        public Dictionary<string, string> ExtraLines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Never throws: a missing or unreadable file leaves the field defaults and the
        /// screen-derived resolution in place. ExtraLines is not cleared first, so loading twice
        /// into one instance merges the extra keys of both files.
        /// </summary>
        public void Load(string path)
        {
            try
            {
                // Varsayılan çözünürlüğü en başta monitörün native (önerilen) çözünürlüğüyle
                // eşle; bozuk/eksik Config.txt durumunda da bu fallback'e düşülür.
                Rectangle nativeBounds = Screen.PrimaryScreen.Bounds;
                // Screens smaller than 1024x768 keep the 1920x1080 field defaults. For example, a
                // 1366x768 screen is taken as is, while 800x600 is ignored. WIDTH and HEIGHT from
                // the file later override this value.
                if (nativeBounds.Width >= 1024 && nativeBounds.Height >= 768)
                {
                    Width = nativeBounds.Width;
                    Height = nativeBounds.Height;
                }
            }
            catch { }

            // Without a file the method ends here with only the resolution set, and a later Save
            // creates the file from these defaults.
            if (!File.Exists(path))
                return;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.ASCII);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    // Any run of tabs or spaces separates fields, so the column padding Save
                    // writes is not needed for reading. Only parts[1] is used as the value, so
                    // anything after a second whitespace run is dropped. A line holding only a key
                    // is skipped.
                    string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2) continue;
                    // Keys are matched upper-cased, so "width 800" sets Width just like "WIDTH
                    // 800".
                    string key = parts[0].ToUpperInvariant();
                    string vStr = parts[1];
                    int vInt; float vFloat;
                    // Both parses run for every line, and a failed parse leaves 0. A non-numeric
                    // value such as "abc" therefore sets an int field to 0, unless its case checks
                    // for a positive value.
                    int.TryParse(vStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out vInt);
                    // Commas become dots before parsing, so "0,750" and "0.750" both give 0.75
                    // whatever the machine's culture.
                    float.TryParse(vStr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out vFloat);
                    switch (key)
                    {
                        // Keeping this key out of ExtraLines avoids writing a second copy.
                        // Whatever value the file held is replaced by 1 on the next Save.
                        case "USE_DEFAULT_IME": break; // Save kendisi yazıyor
                        // These four values change only when the parsed number is positive. Zero,
                        // negatives or unparsable text keep the earlier value, which may be the
                        // screen resolution.
                        case "WIDTH": if (vInt > 0) Width = vInt; break;
                        case "HEIGHT": if (vInt > 0) Height = vInt; break;
                        case "BPP": if (vInt > 0) Bpp = vInt; break;
                        case "FREQUENCY": if (vInt > 0) Frequency = vInt; break;
                        case "SOFTWARE_CURSOR": SoftwareCursor = vInt; break;
                        case "OBJECT_CULLING": ObjectCulling = vInt; break;
                        case "VISIBILITY": Visibility = vInt; break;
                        case "MUSIC_VOLUME": MusicVolume = vFloat; break;
                        case "VOICE_VOLUME": VoiceVolume = vInt; break;
                        case "GAMMA": Gamma = vInt; break;
                        case "IS_SAVE_ID": IsSaveID = vInt; break;
                        // Kept as raw text, so leading zeros or non-digits survive unchanged.
                        case "SAVE_ID": SaveID = vStr; break;
                        case "PRE_LOADING_DELAY_TIME": PreLoadingDelayTime = vInt; break;
                        case "DECOMPRESSED_TEXTURE": DecompressedTexture = vInt; break;
                        case "WINDOWED": Windowed = vInt; break;
                        case "ALWAYS_VIEW_NAME": AlwaysViewName = vInt; break;
                        case "SHOW_DAMAGE": ShowDamage = vInt; break;
                        case "SHOW_SALESTEXT": ShowSalesText = vInt; break;
                        case "FOG_MODE_ON": FogModeOn = vInt; break;
                        case "NIGHT_MODE": NightMode = vInt; break;
                        case "SNOW_MODE_ON": SnowModeOn = vInt; break;
                        case "SNOW_TEXTURES_MODE": SnowTexturesMode = vInt; break;
                        case "DESERT_TEXTURES_MODE": DesertTexturesMode = vInt; break;
                        case "DOG_MODE_ON": DogModeOn = vInt; break;
                        case "SHOW_MOBLEVEL": ShowMobLevel = vInt; break;
                        case "SHOW_MOBAIFLAG": ShowMobAiFlag = vInt; break;
                        case "EFFECT_HIDE_MODE": EffectHideMode = vInt; break;
                        case "SHOW_MONEY_LOG": ShowMoneyLog = vInt; break;
                        case "SHOW_KRITIK": ShowKritik = vInt; break;
                        case "HIDE_PETS": HidePets = vInt; break;
                        case "HIDE_MOUNTS": HideMounts = vInt; break;
                        case "HIDE_SHAMANS": HideShaman = vInt; break;
                        case "SHOW_RENDERTARGET": ShowRenderTarget = vInt; break;
                        case "AUTO_PICKUP": AutoPickup = vInt; break;
                        case "HIDE_BUFF": HideBuff = vInt; break;
                        case "SHOPNAMES_RANGE": ShopNamesRange = vFloat; break;
                        case "VIEW_CHAT": ViewChat = vInt; break;
                        case "SOFTWARE_TILING": SoftwareTiling = vInt; break;
                        case "SHADOW_LEVEL": ShadowLevel = vInt; break;
                        case "FRAME_VALUE": FrameValue = vInt; break;
                        case "FIELD_OF_VIEW": FieldOfView = vFloat; break;
                        case "GRAPHIC_MASK_OBJECT": GraphicMaskObject = vInt; break;
                        case "GRAPHIC_MASK_CLOUD": GraphicMaskCloud = vInt; break;
                        case "GRAPHIC_MASK_WATER": GraphicMaskWater = vInt; break;
                        case "GRAPHIC_MASK_TREE": GraphicMaskTree = vInt; break;
                        case "STONESCALE": StoneScale = vInt; break;
                        case "OBJECT_DIST": ObjectDist = vFloat; break;
                        // Unknown keys are stored under the upper-cased name with only their first
                        // value token. Save therefore writes them back in upper case even if the
                        // file used lower case.
                        default: ExtraLines[key] = vStr; break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file: typed fields in fixed order, then ExtraLines, then
        /// USE_DEFAULT_IME. Returns false when the file could not be written.
        /// </summary>
        public bool Save(string path)
        {
            // Any exception, such as one from a read-only or locked file, is caught and turned
            // into a false return.
            try
            {
                StringBuilder sb = new StringBuilder();
                CultureInfo inv = CultureInfo.InvariantCulture;
                // The tabs only pad the columns, and Load splits on any whitespace run, so their
                // count has no effect on reading back. Invariant culture keeps the decimal
                // separator a dot, which Load parses.
                sb.AppendFormat(inv, "WIDTH\t\t\t\t\t\t{0}\r\n", Width);
                sb.AppendFormat(inv, "HEIGHT\t\t\t\t\t\t{0}\r\n", Height);
                sb.AppendFormat(inv, "BPP\t\t\t\t\t\t{0}\r\n", Bpp);
                sb.AppendFormat(inv, "FREQUENCY\t\t\t\t\t{0}\r\n", Frequency);
                sb.AppendFormat(inv, "SOFTWARE_CURSOR\t\t\t{0}\r\n", SoftwareCursor);
                sb.AppendFormat(inv, "OBJECT_CULLING\t\t\t\t{0}\r\n", ObjectCulling);
                sb.AppendFormat(inv, "VISIBILITY\t\t\t\t\t{0}\r\n", Visibility);
                // F3 rounds to three decimals: 0.75 is written as 0.750 and 0.12345 as 0.123.
                sb.AppendFormat(inv, "MUSIC_VOLUME\t\t\t\t{0:F3}\r\n", MusicVolume);
                sb.AppendFormat(inv, "VOICE_VOLUME\t\t\t\t{0}\r\n", VoiceVolume);
                sb.AppendFormat(inv, "GAMMA\t\t\t\t\t\t{0}\r\n", Gamma);
                sb.AppendFormat(inv, "IS_SAVE_ID\t\t\t\t\t{0}\r\n", IsSaveID);
                sb.AppendFormat(inv, "SAVE_ID\t\t\t\t\t{0}\r\n", SaveID);
                sb.AppendFormat(inv, "PRE_LOADING_DELAY_TIME\t\t{0}\r\n", PreLoadingDelayTime);
                sb.AppendFormat(inv, "DECOMPRESSED_TEXTURE\t\t{0}\r\n", DecompressedTexture);
                sb.AppendFormat(inv, "WINDOWED\t\t\t\t{0}\r\n", Windowed);
                sb.AppendFormat(inv, "ALWAYS_VIEW_NAME\t\t{0}\r\n", AlwaysViewName);
                sb.AppendFormat(inv, "SHOW_DAMAGE\t\t\t\t{0}\r\n", ShowDamage);
                sb.AppendFormat(inv, "SHOW_SALESTEXT\t\t\t{0}\r\n", ShowSalesText);
                sb.AppendFormat(inv, "FOG_MODE_ON\t\t\t\t{0}\r\n", FogModeOn);
                sb.AppendFormat(inv, "NIGHT_MODE\t\t\t\t{0}\r\n", NightMode);
                sb.AppendFormat(inv, "SNOW_MODE_ON\t\t\t{0}\r\n", SnowModeOn);
                sb.AppendFormat(inv, "SNOW_TEXTURES_MODE\t\t{0}\r\n", SnowTexturesMode);
                sb.AppendFormat(inv, "DESERT_TEXTURES_MODE\t{0}\r\n", DesertTexturesMode);
                sb.AppendFormat(inv, "DOG_MODE_ON\t\t\t\t{0}\r\n", DogModeOn);
                sb.AppendFormat(inv, "SHOW_MOBLEVEL\t\t\t{0}\r\n", ShowMobLevel);
                sb.AppendFormat(inv, "SHOW_MOBAIFLAG\t\t\t{0}\r\n", ShowMobAiFlag);
                sb.AppendFormat(inv, "EFFECT_HIDE_MODE\t\t\t{0}\r\n", EffectHideMode);
                sb.AppendFormat(inv, "SHOW_MONEY_LOG\t\t\t{0}\r\n", ShowMoneyLog);
                sb.AppendFormat(inv, "SHOW_KRITIK\t\t\t{0}\r\n", ShowKritik);
                sb.AppendFormat(inv, "HIDE_PETS\t\t\t\t{0}\r\n", HidePets);
                sb.AppendFormat(inv, "HIDE_MOUNTS\t\t\t\t{0}\r\n", HideMounts);
                sb.AppendFormat(inv, "HIDE_SHAMANS\t\t\t\t{0}\r\n", HideShaman);
                sb.AppendFormat(inv, "SHOW_RENDERTARGET\t\t\t\t{0}\r\n", ShowRenderTarget);
                sb.AppendFormat(inv, "AUTO_PICKUP\t\t\t\t{0}\r\n", AutoPickup);
                sb.AppendFormat(inv, "HIDE_BUFF\t\t\t\t{0}\r\n", HideBuff);
                sb.AppendFormat(inv, "SHOPNAMES_RANGE\t\t\t{0:F3}\r\n", ShopNamesRange);
                sb.AppendFormat(inv, "VIEW_CHAT\t\t\t\t{0}\r\n", ViewChat);
                sb.AppendFormat(inv, "SOFTWARE_TILING\t\t{0}\r\n", SoftwareTiling);
                sb.AppendFormat(inv, "SHADOW_LEVEL\t\t\t{0}\r\n", ShadowLevel);
                sb.AppendFormat(inv, "FRAME_VALUE\t\t\t{0}\r\n", FrameValue);
                sb.AppendFormat(inv, "FIELD_OF_VIEW\t\t\t{0:F3}\r\n", FieldOfView);
                sb.AppendFormat(inv, "GRAPHIC_MASK_OBJECT\t\t{0}\r\n", GraphicMaskObject);
                sb.AppendFormat(inv, "GRAPHIC_MASK_CLOUD\t\t{0}\r\n", GraphicMaskCloud);
                sb.AppendFormat(inv, "GRAPHIC_MASK_WATER\t\t{0}\r\n", GraphicMaskWater);
                sb.AppendFormat(inv, "GRAPHIC_MASK_TREE\t\t{0}\r\n", GraphicMaskTree);
                sb.AppendFormat(inv, "STONESCALE\t\t{0}\r\n", StoneScale);
                // F5 keeps five decimals, so the default 25600 is written as 25600.00000.
                sb.AppendFormat(inv, "OBJECT_DIST\t\t\t\t\t{0:F5}\r\n", ObjectDist);
                // Extra lines follow in the dictionary's enumeration order, after every typed
                // field.
                foreach (KeyValuePair<string, string> kv in ExtraLines)
                    sb.AppendFormat(inv, "{0}\t\t\t{1}\r\n", kv.Key, kv.Value);
                // Always written last with value 1, whatever the loaded file contained.
                sb.Append("USE_DEFAULT_IME\t\t1\r\n");
                // Encoding.ASCII turns any non-ASCII character, for example in SaveID or an extra
                // value, into "?".
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
                return true;
            }
            catch { return false; }
        }
    }
}
