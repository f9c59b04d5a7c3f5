/*
 * Computes a pig's coat color at any point of the model's unit space from its look, using only
 * deterministic hash noise, so a seed and point give the same color while Sheen and DarkFloor stay
 * unchanged. One integer hash is smoothed into value noise and layered into fractal noise, and
 * SmoothStep shapes these fields into masks. Coat picks the masks for the look's pattern, blends
 * the three tones with them, applies a brightness lift and a sheen on dark fur, and clamps to
 * 0..1. ExtrasFor samples Coat at fixed points to derive feature colors. Sheen and DarkFloor are
 * static settings read by every call.
 */
using System;
using Color = UnityEngine.Color;

namespace GuineaPigsAndTreats.Pigs;

// Procedural coat colors for a pig, sampled at points of the model's unit space.
internal static class CoatPainter
{
    /// <summary>
    /// Truncates the coordinates to whole numbers, mixes them with the seed by multiplying and
    /// XOR-ing, then runs shift and multiply rounds; the low 16 bits map linearly onto -1..1, so 0
    /// gives -1 and 65535 gives 1.
    /// </summary>
    private static double Hash(double fx, double fy, double fz, int seed)
    {
        uint h = (uint)(long)fx * 0x8DA6B343u ^ (uint)(long)fy * 0xD8163841u ^ (uint)(long)fz * 0xCB1AB31Fu ^ (uint)(seed * unchecked((int)0x9E3779B9));
        h ^= h >> 15;
        h *= 0x2C1B3C6Du;
        h ^= h >> 12;
        h *= 0x297A2D39u;
        h ^= h >> 15;
        return (h & 0xFFFFu) / 65535.0 * 2.0 - 1.0;
    }

    /// <summary>
    /// The same hash rescaled to 0..1, used for the jitter, radius and threshold draws in Spots.
    /// </summary>
    private static double Unit(double ix, double iy, double iz, int seed) => (Hash(ix, iy, iz, seed) + 1.0) * 0.5;

    /// <summary>
    /// Hermite curve 3t²−2t³, flat at 0 and 1, so blends across lattice cells show no creases at
    /// cell borders.
    /// </summary>
    private static double Fade(double t) => t * t * (3.0 - 2.0 * t);

    /// <summary>
    /// Trilinear value noise: scales the point by freq, finds its lattice cell and blends the
    /// hashes of the eight corners with faded weights; the weights sum to 1, so the result stays
    /// within -1..1 and equals the corner hash on a lattice point.
    /// </summary>
    private static double ValueNoise(double x, double y, double z, int seed, double freq)
    {
        double fx = x * freq, fy = y * freq, fz = z * freq;
        double x0 = Math.Floor(fx), y0 = Math.Floor(fy), z0 = Math.Floor(fz);
        double sx = Fade(fx - x0), sy = Fade(fy - y0), sz = Fade(fz - z0);
        double sum = 0.0;
        for (int a = 0; a < 2; a++)
        {
            double w = a == 1 ? sx : 1.0 - sx;
            for (int b = 0; b < 2; b++)
            {
                double v = b == 1 ? sy : 1.0 - sy;
                for (int c = 0; c < 2; c++)
                {
                    double u = c == 1 ? sz : 1.0 - sz;
                    sum += w * v * u * Hash(x0 + a, y0 + b, z0 + c, seed);
                }
            }
        }
        return sum;
    }

    private static double Fbm(double x, double y, double z, int seed, double freq, int octaves = 3)
    {
        double total = 0.0, amp = 1.0, norm = 0.0;
        for (int o = 0; o < octaves; o++)
        {
            // Each octave doubles the frequency, halves the weight and shifts the seed by 101, so
            // octaves don't share one lattice.
            total += amp * ValueNoise(x, y, z, seed + o * 101, freq * (1 << o));
            norm += amp;
            amp *= 0.5;
        }
        // Dividing by the summed weights keeps the result in -1..1; for three octaves the weights
        // are 1, 0.5 and 0.25, so norm is 1.75.
        return total / norm;
    }

    /// <summary>
    /// Clamped Hermite ramp from e0 to e1; with e0 above e1 it runs backwards, 1 at or below e1 and
    /// 0 at or above e0, which most masks here rely on. Every caller passes two distinct edges.
    /// </summary>
    private static double SmoothStep(double e0, double e1, double x)
    {
        double t = Math.Max(0.0, Math.Min(1.0, (x - e0) / (e1 - e0)));
        return t * t * (3.0 - 2.0 * t);
    }

    // Round spots: one jittered center per grid cell with a random radius, edges softened and
    // slightly varied by noise. A density field decides which cells carry a spot at all.
    private static double Spots(double x, double y, double z, int seed, double freq, int densitySeed,
        double densityOffset, double rMin, double rMax)
    {
        // Works in cell units; the 3 by 3 by 3 block of neighbouring cells is searched because a
        // jittered center can sit near any edge of its cell and a spot from a neighbour can cover
        // the point.
        double px = x * freq, py = y * freq, pz = z * freq;
        int cx = (int)Math.Floor(px), cy = (int)Math.Floor(py), cz = (int)Math.Floor(pz);
        // grow scales distances by 0.82 to 1.18 with finer noise, so spot outlines wobble rather
        // than being perfect spheres.
        double grow = 1.0 + 0.18 * ValueNoise(x, y, z, seed + 7, freq * 3.0);
        double best = 0.0;
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                for (int k = -1; k <= 1; k++)
                {
                    int ix = cx + i, iy = cy + j, iz = cz + k;
                    double sx = ix + Unit(ix, iy, iz, seed);
                    double sy = iy + Unit(ix, iy, iz, seed + 1);
                    double sz = iz + Unit(ix, iy, iz, seed + 2);
                    double ru = Unit(ix, iy, iz, seed + 3);
                    // Squaring the draw biases radii toward rMin: with rMin 0.25, rMax 0.55 and a
                    // draw of 0.5 the radius is 0.25 + 0.3 × 0.25 = 0.325.
                    double radius = rMin + (rMax - rMin) * ru * ru;
                    double dx = px - sx, dy = py - sy, dz = pz - sz;
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz) * grow;
                    if (dist >= radius)
                        continue;
                    // Full strength inside 85% of the radius, fading to 0 at the radius itself.
                    double alpha = SmoothStep(radius, radius * 0.85, dist);
                    // Overlapping spots give the maximum, not a sum, and the density test is
                    // skipped for a spot that could not beat the current best.
                    if (alpha <= best)
                        continue;
                    // Density is sampled at the center back in model space, so a spot is kept or
                    // dropped whole, when density plus densityOffset beats the cell's own random
                    // threshold; a negative offset thins spots out.
                    double mcx = sx / freq, mcy = sy / freq, mcz = sz / freq;
                    if (DalmatianDensity(mcx, mcy, mcz, densitySeed) + densityOffset > Unit(ix, iy, iz, seed + 4))
                        best = alpha;
                }
            }
        }
        return best;
    }

    // How likely a spot center is to carry a spot: a soft noise field, denser toward the front
    // and on the head.
    private static double DalmatianDensity(double cx, double cy, double cz, int seed)
    {
        // Noise gives 0.1 to 0.9; the first ramp adds up to 0.25 as cy falls from 0.7 to -0.6 and
        // the second up to 0.15 more from -0.45 to -0.65, so the field spans about 0.1 to 1.3.
        return 0.5 + 0.4 * ValueNoise(cx, cy, cz, seed + 31, 3.0) +
            0.25 * SmoothStep(0.7, -0.6, cy) + 0.15 * SmoothStep(-0.45, -0.65, cy);
    }

    /// <summary>
    /// Piecewise-linear lookup; xs must be ascending and as long as ys, and x outside the range
    /// clamps to the end values. At z 0.55 the blaze half-width is 0.2 − 0.08 × 0.08 / 0.15 ≈
    /// 0.157.
    /// </summary>
    private static double Interp(double x, double[] xs, double[] ys)
    {
        if (x <= xs[0])
            return ys[0];
        for (int i = 1; i < xs.Length; i++)
        {
            if (x <= xs[i])
                return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }
        return ys[ys.Length - 1];
    }

    private static readonly double[] s_blazeZ = { 0.38, 0.47, 0.62, 0.72, 0.8 };
    private static readonly double[] s_blazeHalf = { 0.24, 0.2, 0.12, 0.05, 0.0 };

    // A noisy stripe down the face that narrows along z; width scales it.
    private static double Blaze(double x, double y, double z, int seed, double width)
    {
        double edge = ValueNoise(x, y, z, seed + 7, 9.0);
        // The table holds 0.24 below z 0.38 and gives 0 beyond 0.8; the noise moves the edge by up
        // to ±0.012.
        double half = Interp(z, s_blazeZ, s_blazeHalf) * width + 0.012 * edge;
        // A near-hard edge 0.01 wide at |x| = half, limited to y at or below about -0.54 and full
        // from -0.57 down.
        return SmoothStep(0.005, -0.005, Math.Abs(x) - half) * SmoothStep(-0.54, -0.57, y);
    }

    // A soft ellipsoid around the nose.
    private static double Muzzle(double x, double y, double z)
    {
        // m is 1 on an ellipsoid centred at (0, -0.98, 0.42) with radii 0.3, 0.2 and 0.14; the
        // mask is 1 inside 0.97 and gone by 1.03.
        double m = Math.Sqrt(Sq(x / 0.3) + Sq((y + 0.98) / 0.2) + Sq((z - 0.42) / 0.14));
        return SmoothStep(1.03, 0.97, m);
    }

    private static double Sq(double v) => v * v;

    // Faint skin folds for hairless pigs across the front of the body, with a little noise.
    private static double Wrinkles(double x, double y, double z, int seed)
    {
        double ripple = 0.03 * ValueNoise(x, y, z, seed + 23, 6.0);
        // The sixth power turns the cosine into narrow ridges, one every 2π/48 ≈ 0.13 units of y,
        // bent slightly by the ripple.
        double fold = Math.Pow(0.5 + 0.5 * Math.Cos((y + ripple) * 48.0), 6.0);
        double mask = SmoothStep(-0.62, -0.5, y) * SmoothStep(-0.05, -0.2, y) * SmoothStep(0.3, 0.5, z);
        double grain = ValueNoise(x, y, z, seed + 29, 14.0);
        // A multiplier near 1: folds darken by up to 22% and grain adds ±4%, so it stays within
        // 0.74 to 1.04.
        return 1.0 - 0.22 * fold * mask + 0.04 * grain;
    }

    /// <summary>
    /// Blends only the first three channels; each is read before it is written, so into may be a or
    /// b.
    /// </summary>
    private static void Mix(double[] into, double[] a, double[] b, double t)
    {
        for (int i = 0; i < 3; i++)
            into[i] = a[i] * (1.0 - t) + b[i] * t;
    }

    // A coat color as double RGB.
    private static double[] Rgb(CoatColor color)
    {
        float[] c = PigLook.Rgb(color);
        return new double[] { c[0], c[1], c[2] };
    }

    // Overwrites rgb with the coat color at (x, y, z): the body pattern over the base tones, then
    // the brightness lift, then the sheen.
    public static void Coat(double x, double y, double z, PigLook look, double[] rgb)
    {
        Coat(x, y, z, look, Rgb(look.Color1), Rgb(look.Color2), Rgb(look.Color3), rgb);
    }

    // The allocation-free form: the resolved tones come in as scratch buffers so the sampler can
    // reuse them across a whole bake instead of making three per texel.
    public static void Coat(double x, double y, double z, PigLook look, double[] a, double[] b,
        double[] w, double[] rgb)
    {
        int seed = look.Seed;
        // Tufted bodies get steadier agouti tipping and roan flecking and half the sheen texture.
        bool tufted = look.Body is CoatBody.Ermine or CoatBody.Himalayan or CoatBody.Texel;
        // A low-frequency shift of up to ±0.06 added to y or to thresholds, so pattern borders
        // wander instead of running straight.
        double variation = 0.06 * ValueNoise(x, y, z, seed + 3, 7.0);
        switch (look.Pattern)
        {
            case CoatPattern.Dutch:
                // Here a is the marking and w the white: head is 1 where the shifted y is at or
                // below -0.43, rear where it is at or above 0.075, and blaze and muzzle cut white
                // back into the head.
                double head = SmoothStep(-0.4, -0.43, y + variation);
                double rear = SmoothStep(0.045, 0.075, y + variation);
                double marked = Math.Max(head * (1.0 - Blaze(x, y, z, seed, 1.15)) * (1.0 - Muzzle(x, y, z)),
                    rear);
                Mix(rgb, w, a, marked);
                break;
            case CoatPattern.Patches:
            case CoatPattern.SkinPatches:
                double w1 = Fbm(x, y, z, seed, 1.6);
                double w2 = Fbm(x, y, z, seed + 50, 2.2);
                // patch is 1 wherever w1 reaches -0.15 and picks the patched tones over w; shade
                // splits the patched area between a and b along a second field.
                double patch = SmoothStep(-0.02, 0.0, w1 + 0.15);
                double shade = SmoothStep(-0.01, 0.01, w2);
                // Only plain Patches with an even seed, negative ones included, get a narrower
                // blaze cut through the patches.
                if (seed % 2 == 0 && look.Pattern == CoatPattern.Patches)
                    patch *= 1.0 - Blaze(x, y, z, seed, 0.8);
                for (int i = 0; i < 3; i++)
                {
                    double patched = a[i] * (1.0 - shade) + b[i] * shade;
                    rgb[i] = w[i] * (1.0 - patch) + patched * patch;
                }
                break;
            case CoatPattern.Himalayan:
            {
                // A narrower ellipsoid than Muzzle, centred at z 0.45: fully b inside 0.7, back to
                // a by 1.1 plus the variation.
                double mag = Math.Sqrt(Sq(x / 0.22) + Sq((y + 0.98) / 0.2) + Sq((z - 0.45) / 0.15));
                Mix(rgb, a, b, SmoothStep(1.1 + variation, 0.7, mag));
                break;
            }
            case CoatPattern.Agouti:
            {
                double band = ValueNoise(x, y, z, seed + 11, 170.0);
                double tipped = SmoothStep(-0.1, 0.6, band);
                // Tufted bodies keep tipping at 0.15 to 0.4; the others range over 0 to 0.75.
                double tipStrength = tufted ? 0.15 + tipped * 0.25 : tipped * 0.75;
                double clear = 1.0 - 0.12 * SmoothStep(0.6, 0.9, z);
                double bronze = SmoothStep(0.38, 0.26, z) * 0.7;
                for (int i = 0; i < 3; i++)
                {
                    // Tipping darkens a from 1.04 times toward 0.42 times, so at tipStrength 0.5
                    // the factor is 0.73; clear removes up to 12% as z goes from 0.6 to 0.9.
                    double mixed = (a[i] * 1.04 * (1.0 - tipStrength) + a[i] * 0.42 * tipStrength) * clear;
                    // Up to 70% of a brightened by 1.2, capped at 1 per channel, blends in at z
                    // 0.26 or below, fading out by 0.38.
                    rgb[i] = mixed * (1.0 - bronze) + Math.Min(a[i] * 1.2, 1.0) * bronze;
                }
                break;
            }
            case CoatPattern.Roan:
            {
                double fleck = ValueNoise(x, y, z, seed + 13, 110.0);
                // Roan only appears where the shifted y is above about -0.3, fading in from -0.45.
                double banner = SmoothStep(-0.45, -0.3, y + variation);
                double amount = tufted ? 0.3 + 0.2 * SmoothStep(0.0, 0.4, fleck)
                    : SmoothStep(0.0, 0.4, fleck) * 0.75;
                Mix(rgb, a, w, banner * amount);
                break;
            }
            case CoatPattern.Belted:
                // A band of w centred on y = -0.05 before variation, full to 0.165 either side and
                // gone by 0.185.
                double belt = SmoothStep(0.185, 0.165, Math.Abs(y + 0.05 + variation));
                Mix(rgb, a, w, belt);
                break;
            case CoatPattern.Tortoise:
                // Two octaves and a threshold only 0.024 wide give large, sharp-edged blocks of a
                // and b.
                double tort = Fbm(x, y, z, seed, 2.6, 2);
                Mix(rgb, a, b, SmoothStep(-0.012, 0.012, tort));
                break;
            case CoatPattern.Dalmatian:
                // Two scales of spot, both in the spot color.
                double body = Spots(x, y, z, seed + 17, 22.0, seed, 0.0, 0.25, 0.55);
                // Body spots have radii of 0.25 to 0.55 cells at 22 cells per unit, about 0.011 to
                // 0.025 model units; the spray has 0.3 to 0.5 cells at 9 per unit, about 0.033 to
                // 0.056, and its -0.3 offset keeps fewer.
                double spray = Spots(x, y, z, seed + 41, 9.0, seed, -0.3, 0.3, 0.5);
                Mix(rgb, a, b, Math.Max(body, spray));
                break;
            default:
                rgb[0] = a[0];
                rgb[1] = a[1];
                rgb[2] = a[2];
                break;
        }
        // Up to 5% brighter at z 0.25 or below, fading by 0.45, and up to 4% darker from z 0.75 to
        // 0.95.
        double lift = 1.0 + 0.05 * SmoothStep(0.45, 0.25, z) - 0.04 * SmoothStep(0.75, 0.95, z);
        if (look.Hairless)
            lift *= Wrinkles(x, y, z, seed);
        for (int i = 0; i < 3; i++)
            rgb[i] *= lift;
        // The sheen reads the lifted color, so the lift can decide whether a tone counts as dark.
        AddSheen(x, y, z, seed, look.Hairless, tufted, rgb);
        for (int i = 0; i < 3; i++)
            rgb[i] = Math.Max(0.0, Math.Min(1.0, rgb[i]));
    }

    // Dark coats get a faint sheen along the back with a little hair texture; hairless skin gets
    // half the sheen and no texture, tufted bodies half the texture.
    private static void AddSheen(double x, double y, double z, int seed, bool hairless, bool tufted, double[] rgb)
    {
        double lum = Luminance(rgb);
        // gate is 1 at luminance 0.04 or less and 0 at 0.32 or more, so light coats return
        // unchanged.
        double gate = SmoothStep(0.32, 0.04, lum);
        if (gate <= 0.0)
            return;
        // Scaling x and z by 55 but y by 7 stretches the noise into streaks running along y.
        double texture = 0.5 + 0.5 * ValueNoise(x * 55.0, y * 7.0, z * 55.0, seed + 61, 1.0);
        double back = SmoothStep(0.62, 0.9, z);
        double textureWeight = hairless ? 0.0 : tufted ? 0.5 : 1.0;
        // The first term is the back sheen, halved on hairless skin; the second adds or removes up
        // to 0.025 with the texture, half that when tufted, so it can also darken a little.
        double add = gate * ((Sheen * (hairless ? 0.5 : 1.0)) * back * (0.75 + 0.25 * texture) +
            0.05 * textureWeight * (texture - 0.5));
        for (int i = 0; i < 3; i++)
            rgb[i] += add * s_sheenTint[i];
    }

    // Lifts a dark tone toward DarkFloor by a soft maximum on its luminance, keeping its hue.
    public static void Lift(double[] rgb)
    {
        if (DarkFloor <= 0.0)
            return;
        double lum = Luminance(rgb);
        // A near-black tone has no hue to scale, so it becomes a grey at the floor.
        if (lum < 0.0001)
        {
            rgb[0] = rgb[1] = rgb[2] = DarkFloor;
            return;
        }
        // A soft maximum of luminance and floor: with lum 0.1 and floor 0.2 it is (0.0001 +
        // 0.0016)^¼ ≈ 0.203, a scale of about 2.03, while far above the floor it stays close to
        // lum.
        double max = Math.Pow(Math.Pow(lum, 4.0) + Math.Pow(DarkFloor, 4.0), 0.25);
        double scale = max / lum;
        for (int i = 0; i < 3; i++)
            rgb[i] = Math.Min(1.0, rgb[i] * scale);
    }

    /// <summary>
    /// Rec. 709 luma weights.
    /// </summary>
    internal static double Luminance(double[] c) => 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];

    /// <summary>
    /// Model-space points for the nose, left ear and legs that ExtrasFor samples the coat at.
    /// </summary>
    private static readonly double[] s_nose = { 0.0, -0.95, 0.42 }, s_earLeft = { 0.46, -0.45, 0.7 };
    private static readonly double[] s_legPoint = { 0.36, 0.42, 0.26 };
    private static readonly double[] s_noseSkin = { 0.6, 0.3, 0.28 };

    private static double[] At(double[] point, PigLook look)
    {
        double[] c = new double[3];
        Coat(point[0], point[1], point[2], look, c);
        return c;
    }

    private static double[] Scale(double[] c, double k, double add = 0.0) => new[] { c[0] * k + add, c[1] * k + add, c[2] * k + add };

    private static double[] Blend(double[] a, double[] b, double t)
    {
        double[] c = new double[3];
        Mix(c, a, b, t);
        return c;
    }

    // How much the sheen adds; 0 keeps the coat matte.
    internal static double Sheen = 0.2;

    private static readonly double[] s_sheenTint = { 0.9, 0.95, 1.0 };

    /// <summary>
    /// The luminance Lift raises dark tones toward; 0 or below turns Lift off.
    /// </summary>
    internal static double DarkFloor = 0.0;

    internal sealed class Extras
    {
        /// <summary>
        /// Every field starts as an empty array, not null.
        /// </summary>
        public double[] Muzzle = Array.Empty<double>(), Legs = Array.Empty<double>(), NosePaws = Array.Empty<double>(), Ears = Array.Empty<double>(), Eyes = Array.Empty<double>(), Whiskers = Array.Empty<double>();
    }

    public static Extras ExtrasFor(PigLook look)
    {
        // Each is a full Coat sample at a fixed point, sheen and clamp included.
        double[] muzzle = At(s_nose, look), ear = At(s_earLeft, look), legs = At(s_legPoint, look);
        if (look.Pattern == CoatPattern.Himalayan)
            ear = legs = Rgb(look.Color2);
        // Ear and nose skin follow the fur around them and turn pink or flesh-toned on light fur;
        // a hairless pig keeps her own skin tones.
        double[] pink = Rgb(CoatColor.Pink);
        // Dark ears stay a 75% shade of the fur and blend fully to pink as ear luminance rises
        // from 0.25 to 0.7.
        double[] earSkin = Blend(Scale(ear, 0.75), pink, SmoothStep(0.25, 0.7, Luminance(ear)));
        // The nose moves from 60% of the muzzle plus 0.08 toward the fixed nose skin as muzzle
        // luminance rises from 0.25 to 0.6.
        double[] noseSkin = Blend(Scale(muzzle, 0.6, 0.08), s_noseSkin, SmoothStep(0.25, 0.6, Luminance(muzzle)));
        if (look.Hairless)
        {
            earSkin = ear;
            noseSkin = Scale(muzzle, 0.9);
        }
        // Paws share the nose skin array itself, not a copy.
        double[] paws = noseSkin;
        // A dalmatian's legs, nose, paws and ears take the spot color.
        if (look.Pattern == CoatPattern.Dalmatian)
        {
            double[] dark = Rgb(look.Color2);
            // Ears become the spot color moved 20% toward Color1, and legs and paws then share one
            // array.
            earSkin = Blend(dark, Rgb(look.Color1), 0.2);
            legs = paws = dark;
        }
        // Whiskers are pale on a muzzle brighter than 0.45 luminance and dark otherwise.
        bool whiter = Luminance(muzzle) > 0.45;
        return new Extras
        {
            Muzzle = muzzle,
            Legs = legs,
            NosePaws = paws,
            Ears = earSkin,
            Eyes = look.Eyes == EyeColor.Red ? new[] { 0.8, 0.24, 0.28 } : new[] { 0.008, 0.006, 0.006 },
            Whiskers = whiter ? new[] { 0.9, 0.885, 0.865 } : new[] { 0.18, 0.16, 0.15 }
        };
    }
}
