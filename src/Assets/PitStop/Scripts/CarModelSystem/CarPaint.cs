/*
 * Turns a base body colour held as hue, saturation, brightness and alpha into final paint settings
 * on Unity materials or material property blocks. CarPaintColor stores the HSBA value and converts
 * it to and from Unity Color. CarPaint passes that value through its two ColorModifier fields and
 * writes the resulting colours, along with its roughness, metalness and clearcoat, to the shader
 * properties named in CarModelConfig.config. CarPaintUtility holds one serialized CarPaint per
 * body finish and two glass tints, picks the one matching a CarPaintType and delegates to it.
 * Nothing is cached between calls, so each apply call writes every property again from the current
 * field values.
 */
using CarModelSystem.Data;
using UnityEngine;

namespace CarModelSystem
{
    #region CarPaint

    /// <summary>
    /// カーペイント情報
    /// </summary>
    /// <remarks>
    /// カーペイントの情報。必要なデータが含まれている。元となるCarPaintColorをこれのApply系の関数に流し込んでやることでカーボディの最終的なカーラーが決まる。<br/>
    /// </remarks>
    [System.Serializable]
    public struct CarPaint
    {
        /// <summary>
        /// カラーモディファイア
        /// </summary>
        [SerializeField]
        private ColorModifier m_colorModifier;
        /// <summary>
        /// セカンダリカラーモディファイア
        /// </summary>
        [SerializeField]
        private ColorModifier m_secondaryColorModifier;
        /// <summary>
        /// 粗さ
        /// </summary>
        /// <remarks>
        /// 0.0=完全な鏡面反射 1.0=拡散
        /// </remarks>
        [SerializeField]
        private float m_roughness;
        /// <summary>
        /// 金属性
        /// </summary>
        /// <remarks>
        /// 0.0=非金属 1.0=金属
        /// </remarks>
        [SerializeField]
        private float m_metalness;
        /// <summary>
        /// クリアコート
        /// </summary>
        /// <remarks>
        /// 0.0=クリアコート無し 1.0=強力なクリアコート
        /// </remarks>
        [SerializeField]
        private float m_clearcoat;
        /// <summary>
        /// ボディマテリアルにペイントを適用します
        /// </summary>
        /// <param name="m">適用するマテリアル</param>
        /// <param name="origColor">元のボディカラー</param>
        public void ApplyToMaterial(Material m, CarPaintColor origColor, bool useAlphaInsteadCleatcoat = false)
        {
            // The primary and secondary colours both start from the same original colour. Each
            // modifier is applied to it independently, and the HSBA result is converted to a Unity
            // Color before being written.
            var modCol = m_colorModifier.ModifyColor(origColor).ToColor();
            var modSecCol = m_secondaryColorModifier.ModifyColor(origColor).ToColor();

            // Property names are read from CarModelConfig.config on every call rather than stored
            // in the struct. The float values go through CarMeshUtility.SetFloatProperty instead
            // of being set directly.
            m.SetColor(CarModelConfig.config.materialColorProperty, modCol);
            m.SetColor(CarModelConfig.config.materialSecondaryColorProperty, modSecCol);
            CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialRoughnessProperty, m_roughness);
            CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialMetalnessProperty, m_metalness);
            // In alpha mode the clearcoat is forced to 0 and the material alpha follows the alpha
            // of the modified primary colour. Otherwise the clearcoat comes from m_clearcoat and
            // the alpha property is pinned to 1, so the colour's alpha does not reach that
            // property.
            if (useAlphaInsteadCleatcoat)
            {
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialClearcoatProperty, 0.0f);
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialAlphaProperty, modCol.a);
            } else
            {
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialClearcoatProperty, m_clearcoat);
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialAlphaProperty, 1.0f);
            }
        }

        /// <summary>
        /// ボディマテリアルブロックにペイントを適用します
        /// </summary>
        /// <param name="m">適用するブロック</param>
        /// <param name="origColor">元のボディカラー</param>
        public void ApplyToMaterialPropertyBlock(MaterialPropertyBlock m, CarPaintColor origColor, bool useAlphaInsteadCleatcoat = false)
        {
            // Writes the same values as ApplyToMaterial, but into a MaterialPropertyBlock, which
            // overrides values per renderer without changing the shared material. The caller still
            // has to hand the block to a renderer.
            var modCol = m_colorModifier.ModifyColor(origColor).ToColor();
            var modSecCol = m_secondaryColorModifier.ModifyColor(origColor).ToColor();

            m.SetColor(CarModelConfig.config.materialColorProperty, modCol);
            m.SetColor(CarModelConfig.config.materialSecondaryColorProperty, modSecCol);
            CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialRoughnessProperty, m_roughness);
            CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialMetalnessProperty, m_metalness);
            if (useAlphaInsteadCleatcoat)
            {
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialClearcoatProperty, 0.0f);
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialAlphaProperty, modCol.a);
            } else
            {
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialAlphaProperty, 1.0f);
                CarMeshUtility.SetFloatProperty(m, CarModelConfig.config.materialClearcoatProperty, m_clearcoat);
            }
        }

        /// <summary>
        /// 指定した色を自分の色で修飾します
        /// </summary>
        /// <param name="originalColor">元の色</param>
        /// <returns>修飾された色</returns>
        /// <remarks>
        /// マテリアルを伴わないGUI等の表現のためにPublicアクセスとしている
        /// </remarks>
        public CarPaintColor ModifyColor(CarPaintColor originalColor)
        {
            // Only the primary modifier is used; the secondary colour and the surface values play
            // no part. A GUI swatch built from this therefore matches only the material's main
            // colour property.
            return m_colorModifier.ModifyColor(originalColor);
        }

        /// <summary>
        /// RGB counterpart of ModifyColor for callers that already hold a Unity Color; it also uses
        /// only the primary modifier.
        /// </summary>
        public Color ModifyColorRGB(Color originalColor) { return m_colorModifier.ModifyColorRGB(originalColor); }
    }

    #endregion // CarPaint

    #region CarPaintColor

    /// <summary>
    /// 車のボディペイントカラー情報
    /// </summary>
    /// <remarks>
    /// 車のボディペイントカラー情報。現在のボディカラーは生成時にこれに変換されて持たれる。
    /// </remarks>
    [System.Serializable]
    public struct CarPaintColor
    {
        /// <summary>
        /// 色相 Hue
        /// </summary>
        public float h;
        /// <summary>
        /// 彩度 Saturation
        /// </summary>
        public float s;
        /// <summary>
        /// 明度 Brightness
        /// </summary>
        public float b;
        /// <summary>
        /// 透明度 Alpha
        /// </summary>
        public float a;

        /// <summary>
        /// インデックスで色要素にアクセスする
        /// </summary>
        /// <param name="index">アクセスするインデックス。0=h, 1=s, 2=b, 3=a以外を指定すると例外を返す。</param>
        public float this[int index]
        {
            // The index order matches the Vector4 conversion: 0 is h, 1 is s, 2 is b and 3 is a.
            // Any other index throws, in the setter as well as the getter.
            get
            {
                switch (index)
                {
                    case 0: return h;
                    case 1: return s;
                    case 2: return b;
                    case 3: return a;
                    default:
                        throw new System.IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }

            set
            {
                switch (index)
                {
                    case 0: h = value; break;
                    case 1: s = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default:
                        throw new System.IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
        }

        /// <summary>
        /// コンストラクタ HSBA
        /// </summary>
        /// <param name="h">Hue 色相 (0-1)</param>
        /// <param name="s">Saturation 彩度 (0-1)</param>
        /// <param name="b">Brightness 明度 (0-1)</param>
        /// <param name="a">Alpha 透明度 (0-1)</param>
        public CarPaintColor(float h, float s, float b, float a)
        {
            this.h = h;
            this.s = s;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// コンストラクタ HSB
        /// </summary>
        /// <param name="h">Hue 色相 (0-1)</param>
        /// <param name="s">Saturation 彩度 (0-1)</param>
        /// <param name="b">Brightness 明度 (0-1)</param>
        public CarPaintColor(float h, float s, float b)
        {
            this.h = h;
            this.s = s;
            this.b = b;
            // Alpha defaults to fully opaque when only HSB is given.
            this.a = 1.0f;
        }

        /// <summary>
        /// コンストラクタ unity色
        /// </summary>
        /// <param name="col">変換元の色</param>
        public CarPaintColor(Color col)
        {
            // Delegates the RGB to HSBA conversion to FromColor and copies its four fields into
            // this instance.
            CarPaintColor c = FromColor(col);
            this.h = c.h;
            this.s = c.s;
            this.b = c.b;
            this.a = c.a;
        }

        /// <summary>
        /// Vector4への暗黙の型変換
        /// </summary>
        /// <param name="c">変換元のHSBA色</param>
        /// <returns>HSBAを格納したVector4</returns>
        public static implicit operator UnityEngine.Vector4(CarPaintColor c)
        {
            // Components map h to x, s to y, b to z and a to w. The reverse conversion below uses
            // the same order, so a round trip keeps all four values.
            return new Vector4(c.h, c.s, c.b, c.a);
        }

        public static implicit operator CarPaintColor(Vector4 v)
        {
            return new CarPaintColor(v.x, v.y, v.z, v.w);
        }

        /// <summary>
        /// 等号で等しいか判定
        /// </summary>
        /// <param name="lhs">左辺値</param>
        /// <param name="rhs">右辺値</param>
        /// <returns>true=等しい</returns>
        public static bool operator ==(CarPaintColor lhs, CarPaintColor rhs)
        {
            // Equality goes through Unity's Vector4 == operator, which treats components within a
            // tiny distance as equal. Equals below uses Vector4.Equals, which compares components
            // exactly, so the two can disagree for nearly identical colours.
            return (Vector4)lhs == (Vector4)rhs;
        }

        /// <summary>
        /// オブジェクトとして等しいか判定
        /// </summary>
        /// <param name="obj">判定するオブジェクト</param>
        /// <returns>true=等しい</returns>
        public override bool Equals(object obj)
        {
            return ((Vector4)this).Equals((Vector4)(CarPaintColor)obj);
        }

        /// <summary>
        /// ハッシュコードを取得
        /// </summary>
        /// <returns>ハッシュコード</returns>
        public override int GetHashCode()
        {
            // The hash is taken from the Vector4 form, matching the exact comparison in Equals.
            return ((Vector4)this).GetHashCode();
        }

        /// <summary>
        /// 不等号で等しくないか判定
        /// </summary>
        /// <param name="lhs">左辺値</param>
        /// <param name="rhs">右辺値</param>
        /// <returns>true=等しくない</returns>
        public static bool operator !=(CarPaintColor lhs, CarPaintColor rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// 文字列型への型変換
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            return "H:" + this.h + " S:" + this.s + " B:" + this.b + " A:" + this.a;
        }

        /// <summary>
        /// モデルRGBカラー値からHSBAカラー値に変換する static
        /// </summary>
        /// <param name="color">モデルRGBカラー値</param>
        /// <returns>変換されたHSBAカラー値</returns>
        public static CarPaintColor FromColor(Color color)
        {
            // Alpha is copied unchanged and h, s and b start at zero. Pure black (max 0) therefore
            // returns hue 0, saturation 0 and brightness 0 early, which also avoids the division
            // by max further down.
            CarPaintColor ret = new CarPaintColor(0f, 0f, 0f, color.a);
            float r = color.r;
            float g = color.g;
            float b = color.b;
            float max = Mathf.Max(r, Mathf.Max(g, b));

            if (max <= 0)
            {
                return ret;
            }
            float min = Mathf.Min(r, Mathf.Min(g, b));
            float dif = max - min;

            // When all three channels are equal (greys) there is no hue, so h stays 0; otherwise
            // the largest channel selects the hue sector. Example: (1, 0.5, 0) has max 1, min 0
            // and dif 1; red is largest and g is not below b, so h = 0.5 / 1 * 60 = 30 degrees.
            if (max > min)
            {
                if (g == max)
                {
                    ret.h = (b - r) / dif * 60f + 120f;
                }
                else if (b == max)
                {
                    ret.h = (r - g) / dif * 60f + 240f;
                }
                else if (b > g)
                {
                    // With red largest and blue above green the raw angle is negative, so 360 is
                    // added to keep it in 0 to 360. For example, (1, 0, 0.5) gives -30 + 360 = 330
                    // degrees.
                    ret.h = (g - b) / dif * 60f + 360f;
                }
                else
                {
                    ret.h = (g - b) / dif * 60f;
                }
                if (ret.h < 0)
                {
                    ret.h = ret.h + 360f;
                }
            }
            else
            {
                ret.h = 0;
            }

            // Degrees are scaled into the 0 to 1 range this struct uses, so 30 degrees becomes
            // about 0.083. Saturation is the spread divided by the maximum and brightness is the
            // maximum itself, giving (0.083, 1, 1) for the (1, 0.5, 0) example.
            ret.h *= 1.0f / 360f;
            ret.s = (dif / max) * 1.0f;
            ret.b = max;

            return ret;
        }

        /// <summary>
        /// HSBAカラー値からモデルRGBカラー値に変換する static
        /// </summary>
        /// <param name="hsbColor">変換するHSBカラー値</param>
        /// <returns>変換されたRGBカラー値</returns>
        public static Color ToColor(CarPaintColor hsbColor)
        {
            // Starts as grey at the given brightness; with zero saturation every channel equals b
            // and the hue is ignored.
            float r = hsbColor.b;
            float g = hsbColor.b;
            float b = hsbColor.b;
            if (hsbColor.s != 0)
            {
                // max is the brightness, dif is the channel spread b * s, and min is what remains.
                // Each 60-degree sector holds one channel at max and one at min, and ramps the
                // third linearly between them. Example: h 0.083 (30 degrees), s 1, b 1 gives max
                // 1, dif 1, min 0 and lands in the first sector, so r = 1, g = 30 / 60 = 0.5, b =
                // 0.
                float max = hsbColor.b;
                float dif = hsbColor.b * hsbColor.s;
                float min = hsbColor.b - dif;

                float h = hsbColor.h * 360f;

                if (h < 60f)
                {
                    r = max;
                    g = h * dif / 60f + min;
                    b = min;
                }
                else if (h < 120f)
                {
                    r = -(h - 120f) * dif / 60f + min;
                    g = max;
                    b = min;
                }
                else if (h < 180f)
                {
                    r = min;
                    g = max;
                    b = (h - 120f) * dif / 60f + min;
                }
                else if (h < 240f)
                {
                    r = min;
                    g = -(h - 240f) * dif / 60f + min;
                    b = max;
                }
                else if (h < 300f)
                {
                    r = (h - 240) * dif / 60f + min;
                    g = min;
                    b = max;
                }
                else if (h <= 360f)
                {
                    r = max;
                    g = min;
                    b = -(h - 360f) * dif / 60 + min;
                }
                else
                {
                    // A hue above 360 degrees (h above 1) falls outside every sector and yields
                    // black with the input alpha.
                    r = 0;
                    g = 0;
                    b = 0;
                }
            }

            // RGB channels are clamped to 0 to 1, so brightness or saturation outside that range
            // cannot give out-of-range channels; alpha passes through unclamped.
            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), hsbColor.a);
        }

        /// <summary>
        /// HSB空間上で線型補間する
        /// </summary>
        /// <param name="a">HSBカラー値:始点</param>
        /// <param name="b">HSBカラー値:終点</param>
        /// <param name="t">補間位置</param>
        /// <returns>変換されたHSBカラー値</returns>
        public static CarPaintColor Lerp(CarPaintColor a, CarPaintColor b, float t)
        {
            float h;
            float s;

            // When one end is black its hue and saturation carry no meaning, so both are taken
            // from the other end and only brightness and alpha are interpolated. This keeps a fade
            // from black from sweeping through unrelated hues.
            if (a.b == 0)
            {
                h = b.h;
                s = b.s;
            } else if (b.b == 0)
            {
                h = a.h;
                s = a.s;
            } else
            {
                // In the same way, a grey end (saturation 0) has no meaningful hue, so the hue
                // comes from the coloured end while saturation is still interpolated.
                if (a.s == 0)
                {
                    h = b.h;
                }
                else if (b.s == 0)
                {
                    h = a.h;
                }
                else
                {
                    // LerpAngle takes the shorter way round the colour wheel and can leave 0 to
                    // 360, so the loops wrap it back. Example: a.h 0.9 (324 degrees), b.h 0.1 (36
                    // degrees) and t 0.5 go forward 36 degrees to 360, giving h = 1.0, the same
                    // hue as 0.
                    float hf = Mathf.LerpAngle(a.h * 360, b.h * 360, t);
                    while (hf < 0) hf += 360;
                    while (hf > 360) hf -= 360;

                    h = hf / 360;
                }
                s = Mathf.Lerp(a.s, b.s, t);
            }            
            // Brightness and alpha are always interpolated linearly, whichever branch chose h and
            // s. The results are named b2 and a2 because b and a are the parameters.
            var b2 = Mathf.Lerp(a.b, b.b, t);
            var a2 = Mathf.Lerp(a.a, b.a, t);

            return new CarPaintColor(h, s, b2, a2);
        }

        /// <summary>
        /// 不透明部分での比較を行う
        /// </summary>
        public static bool EqualsOpaque(CarPaintColor left, CarPaintColor right)
        {
            // Alpha is ignored, and the comparison is exact, unlike the Vector4-based == operator.
            return left.h == right.h && left.s == right.s && left.b == right.b;
        }

        /// <summary>
        /// Unity色に変換する
        /// </summary>
        /// <remarks>
        /// 向こうのColorとして使いたい場合はこれを使う
        /// </remarks>
        public Color ToColor()
        {
            return ToColor(this);
        }
    }

    #endregion // CarPaintColor

    #region CarPaintUtility

    /// <summary>
    /// 車のペイントを管理するクラス
    /// </summary>
    /// <remarks>
    /// 全ての車の基本的なペイント情報が登録されているので、これを使ってペイントを管理してください。<br/>
    /// </remarks>
    [System.Serializable]
    public class CarPaintUtility
    {
        /// <summary>
        /// One serialized CarPaint per body finish, filled in from the inspector; each holds the
        /// modifiers and surface values for that finish.
        /// </summary>
        [Header("Car Paints")]
        [SerializeField]
        private CarPaint m_solidCarPaint;
        [SerializeField]
        private CarPaint m_metallicCarPaint;
        [SerializeField]
        private CarPaint m_candyCarPaint;
        [SerializeField]
        private CarPaint m_pearlescentCarPaint;
        [SerializeField]
        private CarPaint m_matteCarPaint;
        [SerializeField]
        private CarPaint m_chromeCarPaint;
        [SerializeField]
        private CarPaint m_satinCarPaint;

        /// <summary>
        /// Glass has its own tints, which are reached only through the glass apply methods.
        /// </summary>
        [Header("Glass Tints (Matte Finish Color Modifier is not used)")]
        [SerializeField]
        private CarPaint m_normalGlassTint;
        [SerializeField]
        private CarPaint m_pearlescentGlassTint;

        /// <summary>
        /// マテリアルを塗装する
        /// </summary>
        /// <param name="mat">塗装するマテリアル</param>
        /// <param name="color">塗装する色(ベースカラー) 現在のボディカラー情報と同じものが望ましいがコンポーネントのプロパティで塗装されているわけでもないので任意のパレットから取ってくるやり方でも可能です</param>
        /// <param name="type">塗装する塗装のタイプ</param>
        /// <remarks>
        /// 例えばデカールとかサーフェスはMaterialPropertyBlockのオーバーロードを使わないと綺麗に出せないのでそういう用途は基本的に使わない
        /// </remarks>
        public void ApplyToMaterial(Material mat, CarPaintColor color, CarPaintType type)
        {
            // A type with no case here, such as CarPaintType.Normal, leaves the material
            // untouched. Body paints use the default alpha mode, so clearcoat comes from the paint
            // and alpha is 1.
            switch (type)
            {
                case CarPaintType.Solid: m_solidCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Metallic: m_metallicCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Candy: m_candyCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Pearlescent: m_pearlescentCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Matte: m_matteCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Chrome: m_chromeCarPaint.ApplyToMaterial(mat, color); break;
                case CarPaintType.Satin: m_satinCarPaint.ApplyToMaterial(mat, color); break;
            }
        }

        /// <summary>
        /// ブロックを塗装する
        /// </summary>
        /// <param name="block">塗装するブロック</param>
        /// <param name="color">塗装する色(ベースカラー) 現在のボディカラー情報と同じものが望ましいがコンポーネントのプロパティで塗装されているわけでもないので任意のパレットから取ってくるやり方でも可能です</param>
        /// <param name="type">塗装する塗装のタイプ</param>
        /// <remarks>
        /// こっちがメインの処理なので、基本的に使うのはこっち
        /// </remarks>
        public void ApplyToMaterialPropertyBlock(MaterialPropertyBlock block, CarPaintColor color, CarPaintType type)
        {
            // Same dispatch as ApplyToMaterial, but it writes to the property block instead of the
            // shared material.
            switch (type)
            {
                case CarPaintType.Solid: m_solidCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Metallic: m_metallicCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Candy: m_candyCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Pearlescent: m_pearlescentCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Matte: m_matteCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Chrome: m_chromeCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
                case CarPaintType.Satin: m_satinCarPaint.ApplyToMaterialPropertyBlock(block, color); break;
            }
        }

        /// <summary>
        /// ガラスのマテリアルを塗装する
        /// </summary>
        /// <param name="mat">塗装するマテリアル</param>
        /// <param name="color">塗装する色(ベースカラー) 現在のボディカラー情報と同じものが望ましいがコンポーネントのプロパティで塗装されているわけでもないので任意のパレットから取ってくるやり方でも可能です</param>
        /// <param name="type">塗装する塗装のタイプ</param>
        /// <remarks>
        /// ノーマル、パールの2つからしか選べない。それ以外を選んでも反映されない。
        /// </remarks>
        public void ApplyToGlassMaterial(Material mat, CarPaintColor color, CarPaintType type, bool useAlphaInsteadCleatcoat = false)
        {
            // Only Normal and Pearlescent are handled. The alpha flag is passed on, so glass can
            // take its opacity from the modified colour's alpha in place of a clearcoat.
            switch (type)
            {
                case CarPaintType.Normal: m_normalGlassTint.ApplyToMaterial(mat, color, useAlphaInsteadCleatcoat); break;
                case CarPaintType.Pearlescent: m_pearlescentGlassTint.ApplyToMaterial(mat, color, useAlphaInsteadCleatcoat); break;
            }
        }

        /// <summary>
        /// ガラスのマテリアルブロックを塗装する
        /// </summary>
        /// <param name="block">塗装するブロック</param>
        /// <param name="color">塗装する色(ベースカラー) 現在のボディカラー情報と同じものが望ましいがコンポーネントのプロパティで塗装されているわけでもないので任意のパレットから取ってくるやり方でも可能です</param>
        /// <param name="type">塗装する塗装のタイプ</param>
        /// <remarks>
        /// ノーマル、パールの2つからしか選べない。それ以外を選んでも反映されない。
        /// </remarks>
        public void ApplyToGlassMaterialPropertyBlock(MaterialPropertyBlock block, CarPaintColor color, CarPaintType type, bool useAlphaInsteadCleatcoat = false)
        {
            switch (type)
            {
                case CarPaintType.Normal: m_normalGlassTint.ApplyToMaterialPropertyBlock(block, color, useAlphaInsteadCleatcoat); break;
                case CarPaintType.Pearlescent: m_pearlescentGlassTint.ApplyToMaterialPropertyBlock(block, color, useAlphaInsteadCleatcoat); break;
            }
        }
    }

    #endregion // CarPaintUtility
}
