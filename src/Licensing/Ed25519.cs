/*
 * Verifies Ed25519 signatures with BigInteger field arithmetic. The static constructor derives the
 * curve constant, sqrt(-1) and the base point once. Verify then decodes the public key and R,
 * checks S, hashes R, the key and the message with SHA-512, and compares [S]G against R + [k]A.
 * Points stay in extended coordinates throughout, so Add and Mul never invert, and only Equal has
 * to cross-multiply. Decoding failures surface as FormatException or other exceptions, which
 * Verify turns into false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace RalreTec.Licensing;

// =============================================================================
//  Ed25519 verification (RFC 8032) — pure C#, no native code.
//
//  The seller's server signs each licence with a PRIVATE key that never leaves
//  their server. This plug-in ships ONLY the matching PUBLIC key, so it can
//  check a licence is genuine but can NEVER forge one. That is the whole point.
//
//  Why pure C#: it avoids depending on a platform Ed25519 implementation,
//  which is not available across all runtimes the add-in may load into.
//
//  The signature input is a short licence string and the payload a small id
//  blob, so there is no large-message tax to pay.
// =============================================================================
public static class Ed25519
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;                 // field prime
    private static readonly BigInteger L = BigInteger.Pow(2, 252)
                                           + BigInteger.Parse("27742317777372353535851937790883648493"); // group order
    private static readonly BigInteger D;                 // Edwards curve constant
    private static readonly BigInteger SqrtM1;            // sqrt(-1) mod P
    private static readonly Pt G;                          // base point

    // Point in EXTENDED coordinates (X : Y : Z : T), T = X*Y/Z. The extended
    // form lets addition be computed WITHOUT a modular inverse, which is what
    // makes the ladder cheap.
    private struct Pt { public BigInteger X, Y, Z, T; }

    /// <summary>
    /// Order matters here: D and SqrtM1 must be assigned before RecoverX runs for the base point,
    /// because RecoverX reads both of them.
    /// </summary>
    static Ed25519()
    {
        // d = -121665 / 121666, all arithmetic mod P.
        D = Mod((BigInteger)(-121665) * Inv((BigInteger)121666));

        // 2 is a quadratic non-residue mod P, so 2^((P-1)/4) squares to -1:
        // that is sqrt(-1).
        SqrtM1 = BigInteger.ModPow((BigInteger)2, (P - 1) / 4, P);

        var gy = Mod((BigInteger)4 * Inv((BigInteger)5));         // B's y-coordinate
        var gx = RecoverX(gy, false);                                   // positive root, per spec
        // With Z = 1 the affine coordinates serve directly as X and Y, and T = x*y keeps the
        // extended invariant T = X*Y/Z.
        G = new Pt { X = gx, Y = gy, Z = 1, T = Mod(gx * gy) };
    }

    // --- modular arithmetic --------------------------------------------------
    //
    //  C#'s % returns a value with the sign of the dividend, so a negative
    //  input yields a negative result. Normalise into [0, P).

    private static BigInteger Mod(BigInteger a)
    {
        var r = BigInteger.Remainder(a, P);
        // For example, a = -3 gives a remainder of -3, which becomes P - 3.
        return r.Sign < 0 ? r + P : r;
    }

    // Inverse via Fermat's little theorem: a^(P-2) mod P. P is prime, so this IS
    // the inverse.
    private static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    // --- point arithmetic (RFC 8032 section 5.1.4) ---------------------------

    private static Pt Add(Pt a, Pt b)
    {
        var A = Mod((a.Y - a.X) * (b.Y - b.X));
        var B = Mod((a.Y + a.X) * (b.Y + b.X));
        var C = Mod(2 * a.T * b.T * D);
        var E = Mod(2 * a.Z * b.Z);
        var F = B - A;
        var G2 = E - C;
        var H = E + C;
        var I = B + A;
        return new Pt { X = Mod(F * G2), Y = Mod(H * I), Z = Mod(G2 * H), T = Mod(F * I) };
    }

    // Scalar multiplication, least-significant-bit-first double-and-add. NOT
    // constant-time; do not reuse this in a timing-sensitive setting.
    private static Pt Mul(BigInteger s, Pt q)
    {
        // (0 : 1 : 1 : 0) is the neutral point, so for s = 0 the loop never runs and this point is
        // returned.
        var r = new Pt { X = 0, Y = 1, Z = 1, T = 0 };     // neutral element
        while (s.Sign > 0)
        {
            // For s = 5 (binary 101), bit 0 adds q, then q doubles to 2q. Bit 1 adds nothing, and
            // q doubles to 4q. Bit 2 adds 4q, giving 5q in total.
            if (!s.IsEven) r = Add(r, q);
            q = Add(q, q);
            s >>= 1;
        }
        return r;
    }

    // Extended-coordinate equality is NOT structural (Z differs), so compare
    // cross-multiplied: X1*Z2 == X2*Z1 and Y1*Z2 == Y2*Z1.
    private static bool Equal(Pt a, Pt b) =>
        Mod(a.X * b.Z - b.X * a.Z).IsZero && Mod(a.Y * b.Z - b.Y * a.Z).IsZero;

    // Recover an x-coordinate from its y via x^2 = (y^2 - 1) / (d*y^2 + 1).
    private static BigInteger RecoverX(BigInteger y, bool sign)
    {
        // A y at or above P is a non-canonical encoding and is refused.
        if (y >= P) throw new FormatException();

        var xx = Mod((y * y - 1) * Inv(D * y * y + 1));
        if (xx.IsZero)
        {
            // x = 0 with the sign bit set is non-canonical.
            if (sign) throw new FormatException();
            return 0;
        }

        // Candidate root xx^((P+3)/8)   — valid because P = 5 (mod 8)
        var x = BigInteger.ModPow(xx, (P + 3) / 8, P);

        // The candidate squares to EITHER xx or -xx; in the latter case it must be
        // multiplied by sqrt(-1). We do not know which up front, so test and correct.
        if (!Mod(x * x - xx).IsZero) x = Mod(x * SqrtM1);
        if (!Mod(x * x - xx).IsZero) throw new FormatException();     // not on the curve

        // The sign bit selects the parity of x: odd when sign is set, even otherwise. On a
        // mismatch the root is replaced by P - x, which has the opposite parity because P is odd.
        if (!x.IsEven != sign) x = P - x;
        return x;
    }

    // --- encoding ------------------------------------------------------------

    // BigInteger's own byte layout is little-endian two's complement, which is
    // what the spec wants. The +1 pad keeps the MSB clear so the value reads as
    // POSITIVE — a 255-bit value with its top bit set would otherwise come back
    // negative.
    private static BigInteger LE(byte[] b, int off, int len)
    {
        // The extra zero byte stays on top. For example, 32 bytes of 0xFF read as 2^256 - 1
        // instead of -1.
        var tmp = new byte[len + 1];
        Array.Copy(b, off, tmp, 0, len);
        return new BigInteger(tmp);
    }

    private static Pt Decompress(byte[] s, int off)
    {
        var b = new byte[32];
        Array.Copy(s, off, b, 0, 32);
        // Bit 255 carries the parity of x; the low 255 bits carry y.
        bool sign = (b[31] >> 7) == 1;
        b[31] &= 0x7F;                                  // strip the sign bit from y
        var y = LE(b, 0, 32);
        var x = RecoverX(y, sign);
        return new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
    }

    // --- verification (RFC 8032 section 5.1.7) -------------------------------

    /// <summary>
    /// Verify an Ed25519 signature. Returns false on ANY error; never throws on
    /// bad input, so a malformed licence degrades to tier-gated rather than
    /// crashing the add-in.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] msg, byte[] sig)
    {
        try
        {
            // A key or signature of the wrong size is rejected before any decoding takes place.
            if (publicKey == null || publicKey.Length != 32
                || sig == null || sig.Length != 64 || msg == null)
                return false;

            var A = Decompress(publicKey, 0);
            // R is the first 32 bytes of the signature; the next 32 bytes are read as the scalar
            // S.
            var R = Decompress(sig, 0);

            // S must be a canonical scalar (< L), otherwise the scalar product
            // can be malleated — a known signature-forgery lever.
            var S = LE(sig, 32, 32);
            if (S >= L) return false;

            // SHA-512(R || A || M), reduced mod L.
            byte[] h;
            using (var sha = SHA512.Create())
            {
                // The hash input is laid out as bytes 0-31 for R, bytes 32-63 for the public key,
                // and then the message.
                var hm = new byte[64 + msg.Length];
                Array.Copy(sig, 0, hm, 0, 32);
                Array.Copy(publicKey, 0, hm, 32, 32);
                Array.Copy(msg, 0, hm, 64, msg.Length);
                h = sha.ComputeHash(hm);
            }
            // The 64-byte digest is read little-endian as a 512-bit number before the reduction.
            var k = BigInteger.Remainder(LE(h, 0, 64), L);

            // Recomputed commitment: [S]G must equal R + [k]A.
            var lhs = Mul(S, G);
            var rhs = Add(R, Mul(k, A));

            // lhs and rhs generally end up with different Z values, which is why the comparison is
            // projective rather than field by field.
            return Equal(lhs, rhs);
        }
        catch
        {
            return false;
        }
    }
}
