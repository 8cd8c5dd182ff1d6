/*
 * Checks Ed25519 signatures with plain BigInteger arithmetic modulo the prime 2^255−19. Points are
 * decoded from their 32-byte encodings into extended coordinates, combined with one addition
 * formula, and compared projectively. The static constructor derives the curve constants and base
 * point once, and Verify wraps every step so that malformed input yields false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace FartMac
{
    /// <summary>
    /// Vérification de signature Ed25519, .NET Framework 4.8 n'a pas l'algorithme d'origine.
    /// Clé publique 32 octets, signature 64, message quelconque. Retourne false sans lever.
    /// </summary>
    public static class Ed25519
    {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// Order of the base point's subgroup; S must be below it, and the hash is reduced modulo
        /// it.
        /// </summary>
        private static readonly BigInteger Q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D;
        private static readonly BigInteger SqrtM1;
        private static readonly BigInteger[] G;

        static Ed25519()
        {
            // Curve constant d = −121665/121666 mod P; RecoverX uses it, so it has to be set
            // before the base point is built.
            D = Mod(-121665 * Inv(121666));
            // A square root of −1 modulo P.
            SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
            BigInteger gy = Mod(4 * Inv(5));
            // The base point has y = 4/5 and an even x.
            BigInteger gx = RecoverX(gy, 0).Value;
            G = new[] { gx, gy, BigInteger.One, Mod(gx * gy) };
        }

        private static BigInteger Mod(BigInteger x)
        {
            // % keeps the dividend's sign, so −3 becomes P−3.
            BigInteger r = x % P;
            return r.Sign < 0 ? r + P : r;
        }

        private static BigInteger Inv(BigInteger x)
        {
            return BigInteger.ModPow(Mod(x), P - 2, P);
        }

        private static BigInteger FromLE(byte[] b, int off, int len)
        {
            // Octet de signe garanti nul → valeur positive
            var t = new byte[len + 1];
            // The copy leaves an extra zero top byte, so BigInteger's two's-complement reading
            // stays positive even for a hash whose high bit is set.
            Array.Copy(b, off, t, 0, len);
            return new BigInteger(t);
        }

        private static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P)
                return null;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2.IsZero)
                return sign.Equals(1) ? null : BigInteger.Zero;
            // Candidate root x2^((P+3)/8): its square is either x2 or −x2, and the second case is
            // corrected by multiplying with SqrtM1.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero)
                x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero)
                return null;
            // The sign bit picks the parity of x: an odd root with sign 0 is replaced by P−x.
            if ((int)(x & 1) != sign)
                x = P - x;
            return x;
        }

        // Points en coordonnées étendues (X, Y, Z, T)
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            // Twisted Edwards addition in extended coordinates; the same formula also doubles a
            // point, which Mul relies on.
            BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger b = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger c = Mod(2 * p[3] * q[3] * D);
            BigInteger dd = Mod(2 * p[2] * q[2]);
            BigInteger e = b - a, f = dd - c, g = dd + c, h = b + a;
            return new[] { Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h) };
        }

        private static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // Starts at the neutral point and reads s from its low bit: s = 5 (binary 101) adds p
            // and 4p.
            BigInteger[] r = { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            for (; s > 0; s >>= 1)
            {
                if (!s.IsEven)
                    r = Add(r, p);
                p = Add(p, p);
            }
            return r;
        }

        private static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // Cross-multiplying compares X/Z and Y/Z without needing inversions.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        private static BigInteger[] Decompress(byte[] b, int off)
        {
            BigInteger y = FromLE(b, off, 32);
            // Bit 255 of the encoding is the sign of x; it is cleared to leave y.
            int signe = (int)(y >> 255);
            y &= (BigInteger.One << 255) - 1;
            BigInteger? x = RecoverX(y, signe);
            if (x == null)
                return null;
            return new[] { x.Value, y, BigInteger.One, Mod(x.Value * y) };
        }

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            try
            {
                // Tailles invalides : false
                if (publicKey == null || signature == null || publicKey.Length != 32 || signature.Length != 64)
                    return false;
                BigInteger[] a = Decompress(publicKey, 0);
                if (a == null)
                    return false;
                BigInteger[] r = Decompress(signature, 0);
                if (r == null)
                    return false;
                BigInteger s = FromLE(signature, 32, 32);
                if (s >= Q)
                    return false; // signature non canonique (malléabilité)

                // Hash input: R, then the public key, then the message.
                byte[] entree = new byte[64 + message.Length];
                Array.Copy(signature, 0, entree, 0, 32);
                Array.Copy(publicKey, 0, entree, 32, 32);
                Array.Copy(message, 0, entree, 64, message.Length);
                byte[] h;
                using (var sha = SHA512.Create())
                    h = sha.ComputeHash(entree);
                BigInteger k = FromLE(h, 0, 64) % Q;

                // S × B doit valoir R + k × A
                return Equal(Mul(s, G), Add(r, Mul(k, a)));
            }
            catch
            {
                return false;
            }
        }
    }
}
