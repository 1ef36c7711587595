/*
 * Supplies random numbers and simplex noise for the library. Each thread lazily gets its own
 * System.Random, seeded from a cryptographic generator shared under a lock, and can reseed it for
 * reproducible runs. One OpenSimplexNoise instance is shared by all threads and created on first
 * use. The helpers map Random's output into floats, the range [-1, 1), Gaussian samples and
 * vectors.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace DralaRia.SharpOptiX
{
    public static class RandomGen
    {
        /// <summary>
        /// Shared by all threads; GetNextSeed locks on it so that calls to GetBytes run one at a
        /// time.
        /// </summary>
        static readonly RNGCryptoServiceProvider _global = new RNGCryptoServiceProvider();

        /// <summary>
        /// Per-thread seed of that thread's Random; it reads 0 on a thread that has neither drawn a
        /// number nor called Rerandom.
        /// </summary>
        [ThreadStatic]
        static int _seed = 0;

        [ThreadStatic]
        static Random? _local;

        private static OpenSimplexNoise? _simplexNoise;

        public static int GetNextSeed()
        {
            byte[] buffer = new byte[4];
            lock (_global)
            {
                _global.GetBytes(buffer);
            }
            return BitConverter.ToInt32(buffer, 0);
        }

        public static int Seed => _seed;

        /// <summary>
        /// On first use on a thread, draws a fresh seed, records it in _seed and creates the
        /// thread's Random.
        /// </summary>
        private static Random Local
        {
            get
            {
                if (_local == null)
                {
                    _seed = GetNextSeed();
                    _local = new Random(_seed);
                }
                return _local;
            }
        }

        private static OpenSimplexNoise SimplexNoise
        {
            get
            {
                if (_simplexNoise == null)
                {
                    // If two threads race, CompareExchange keeps whichever instance was stored
                    // first and the other is discarded, so all callers see one noise instance.
                    System.Threading.Interlocked.CompareExchange(ref _simplexNoise, new OpenSimplexNoise(GetNextSeed()), null);
                }
                return _simplexNoise;
            }
        }

        public static double Simplex(double x, double y)
        {
            return SimplexNoise.Evaluate(x, y);
        }

        public static float Simplex(Vector2 p)
        {
            return (float)SimplexNoise.Evaluate(p.X, p.Y);
        }

        public static double Simplex(double x, double y, double z)
        {
            return SimplexNoise.Evaluate(x, y, z);
        }

        public static float Simplex(Vector3 p)
        {
            return (float)SimplexNoise.Evaluate((double)p.X, p.Y, p.Z);
        }

        public static double Simplex(double x, double y, double z, double w)
        {
            return SimplexNoise.Evaluate(x, y, z, w);
        }

        public static float Simplex(Vector4 p)
        {
            return (float)SimplexNoise.Evaluate((double)p.X, p.Y, p.Z, p.W);
        }

        public static int Next()
        {
            return Local.Next();
        }

        public static int Next(int r)
        {
            return Local.Next(r);
        }

        public static int Next(int r0, int r1)
        {
            return Local.Next(r0, r1);
        }

        public static double NextDouble()
        {
            return Local.NextDouble();
        }

        public static float NextFloat()
        {
            return (float)Local.NextDouble();
        }

        /// <summary>
        /// Maps [0,1) to [-1,1): 0.25 becomes 2 × (0.25 − 0.5) = −0.5.
        /// </summary>
        public static double NextDouble1m1p()
        {
            return 2 * (Local.NextDouble() - 0.5);
        }

        public static float NextFloat1m1p()
        {
            return 2 * ((float)Local.NextDouble() - 0.5f);
        }

        public static double NextGaussDouble(double mu, double sigma)
        {
            return RandomGenHelper.NextGauss(Local, mu, sigma);
        }

        public static float NextGaussFloat(float mu, float sigma)
        {
            return (float)RandomGenHelper.NextGauss(Local, mu, sigma);
        }

        public static Vector2 NextUnit2D()
        {
            return RandomGenHelper.NextUnit2D(Local);
        }

        public static Vector3 NextUnit3D()
        {
            return RandomGenHelper.NextUnit3D(Local);
        }

        public static Vector2 NextVector2D()
        {
            return RandomGenHelper.NextVector2D(Local);
        }

        public static Vector3 NextVector3D()
        {
            return RandomGenHelper.NextVector3D(Local);
        }

        /// <summary>
        /// Replaces only the calling thread's generator and seed, so a sequence can be repeated on
        /// that thread by reusing the value read from Seed.
        /// </summary>
        public static void Rerandom(int seed)
        {
            _seed = seed;
            _local = new Random(seed);
        }
    }
}
