using System;
using Newtonsoft.Json;
namespace GuineaPigsAndTreats.Pigs;
/// <summary>
/// What a custom-made pig looks like: a body shape, a coat pattern, three coat colours, an eye colour, and a seed for
/// the placement of the random coat patches. The pigs that ship with the mod don't use one.
/// </summary>
internal sealed class PigLook : IEquatable<PigLook> {
    /// <summary>The length of the packed form: body, pattern, three colours, seed, eyes.</summary>
    public const int ByteLength = 5 + 4 + 1;

    /// <summary>The RGB of each coat colour, in CoatColor order.</summary>
    private static readonly float[][] s_colors = {
    new float[]{0.95f, .93f, .885f}, new float[]{0.93f, .85f, .68f}, new float[]{0.87f, .72f, .50f},
    new float[]{0.86f, .60f, .29f}, new float[]{0.62f, .26f, .12f}, new float[]{0.33f, .20f, .13f},
    new float[]{0.44f, .40f, .44f}, new float[]{0.33f, .345f, .38f}, new float[]{0.045f, .043f, .042f},
    new float[]{0.93f, .71f, .66f}, new float[]{0.84f, .58f, .54f}, new float[]{0.55f, .50f, .50f},
    new float[]{0.42f, .29f, .23f}, new float[]{0.20f, .15f, .14f},
  };

  public CoatBody Body { get; set; }
  public CoatPattern Pattern { get; set; }

  /// <summary>The colours the pattern is drawn in.</summary>
  public CoatColor Color1 { get; set; } = CoatColor.Golden;
  public CoatColor Color2 { get; set; } = CoatColor.Black;
  public CoatColor Color3 { get; set; }
  public int Seed { get; set; } = 1;
  public EyeColor Eyes { get; set; }

  /// <summary>Whether the body is the hairless one.</summary>
  [JsonIgnore]
  public bool Hairless => Body == CoatBody.Hairless;

  /// <summary>Copies one to work on.</summary>
  public PigLook Clone() => (PigLook)MemberwiseClone();

  // ----- Rules -----

  /// <summary>The RGB of a coat colour.</summary>
  public static float[] Rgb(CoatColor color) => s_colors[(int)color];

  /// <summary>Whether a colour is one of the skin tones.</summary>
  public static bool IsSkin(CoatColor color) => color >= CoatColor.Pink;

  /// <summary>Whether a pattern is a skin one.</summary>
  public static bool IsSkinPattern(CoatPattern pattern) => pattern >= CoatPattern.Skin;

  /// <summary>How many colours a pattern draws: the rest receive no paint.</summary>
  public static int ColorsUsed(CoatPattern pattern) => pattern switch {
    CoatPattern.Self or CoatPattern.Agouti or CoatPattern.Skin => 1,
    CoatPattern.Dutch or CoatPattern.Roan or CoatPattern.Belted => 1,
    CoatPattern.Himalayan or CoatPattern.Tortoise or CoatPattern.Dalmatian => 2,
    _ => 3,
  };

  /// <summary>Whether a pattern draws the light colour (Color3): all three colours, or Dutch, Roan and Belted beside
  /// Color1.</summary>
  public static bool DrawsLightColor(CoatPattern pattern)
    => ColorsUsed(pattern) >= 3 || pattern is CoatPattern.Dutch or CoatPattern.Roan or CoatPattern.Belted;

  /// <summary>Whether the seed places anything.</summary>
  public static bool HasRandomPatches(CoatPattern pattern)
    => pattern is CoatPattern.Patches or CoatPattern.Tortoise or CoatPattern.BlackSplash or CoatPattern.Mip;

  /// <summary>The hairless option is applied after picking, so a look can come out half hairless: this brings it back.</summary>
  public void Normalize() {
    bool hairless = Hairless;
    // For example, a hairless body with a Golden Color1 gets Pink, and a furred body with the Skin
    // pattern gets Self.
    if (IsSkinPattern(Pattern) != hairless)
      Pattern = hairless ? CoatPattern.Skin : CoatPattern.Self;
    if (IsSkin(Color1) != hairless) Color1 = hairless ? CoatColor.Pink : CoatColor.Golden;
    if (IsSkin(Color2) != hairless) Color2 = hairless ? CoatColor.Cocoa : CoatColor.Black;
    if (IsSkin(Color3) != hairless) Color3 = hairless ? CoatColor.Pink : CoatColor.White;
  }

  /// <summary>
  /// The layout is body in byte 0, pattern in 1, colours in 2–4, seed in 5–8 and eyes in 9. The
  /// seed is written in BitConverter's machine byte order, the same order FromBytes reads it in.
  /// </summary>
  public byte[] ToBytes() {
    var bytes = new byte[ByteLength];
    bytes[0] = (byte)Body;
    bytes[1] = (byte)Pattern;
    bytes[2] = (byte)Color1;
    bytes[3] = (byte)Color2;
    bytes[4] = (byte)Color3;
    BitConverter.GetBytes(Seed).CopyTo(bytes, 5);
    bytes[9] = (byte)Eyes;
    return bytes;
  }

  public static PigLook FromBytes(byte[] bytes) {
    // What a damaged kit left is a default look, not a broken pig.
    var look = new PigLook();
    // An array that is too short gives the default look as it stands, without Normalize: Golden
    // over Black, seed 1.
    if (bytes.Length < ByteLength) return look;
    look.Body = ReadEnum<CoatBody>(bytes[0]);
    look.Pattern = ReadEnum<CoatPattern>(bytes[1]);
    look.Color1 = ReadEnum<CoatColor>(bytes[2]);
    look.Color2 = ReadEnum<CoatColor>(bytes[3]);
    look.Color3 = ReadEnum<CoatColor>(bytes[4]);
    look.Seed = BitConverter.ToInt32(bytes, 5);
    look.Eyes = ReadEnum<EyeColor>(bytes[9]);
    // Packed bytes can pair a hairless body with fur colours or the other way round, so Normalize
    // runs after reading.
    look.Normalize();
    return look;
  }

  /// <summary>Reads an enum byte, falling back to the zero value rather than rejecting a newer kit's look.</summary>
  private static T ReadEnum<T>(byte value) where T : struct, Enum
    => Enum.IsDefined(typeof(T), value) ? (T)(object)value : default;

  // ----- Equality: the cache key -----

  public bool Equals(PigLook? other)
    => other is not null && Body == other.Body && Pattern == other.Pattern && Color1 == other.Color1
    && Color2 == other.Color2 && Color3 == other.Color3 && Seed == other.Seed && Eyes == other.Eyes;

  public override bool Equals(object? obj) => Equals(obj as PigLook);

  /// <summary>
  /// This hashes the same seven fields that Equals compares, so equal looks always hash alike.
  /// </summary>
  public override int GetHashCode() => BitConverter.ToString(ToBytes()).GetHashCode();

  /// <summary>A path-safe identifier of this exact look: the key of the coat and portrait caches.</summary>
  [JsonIgnore]
  public string CacheKey => BitConverter.ToString(ToBytes());
}
