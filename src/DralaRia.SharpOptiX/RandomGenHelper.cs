using System;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// A number of helpers to simplify basic random number generation.
    /// </summary>
    public static class RandomGenHelper
    {
        /// <summary>
        /// Creates a gaussian distributed random number.
        /// </summary>
        /// <returns>A Gaussian random number.</returns>
        public static double NextGauss(
            this Random rnd,
            double mu,
            double sigma)
        {
            var u1 = rnd.NextDouble();
            var u2 = rnd.NextDouble();

            // Box-Muller: this radius times sin(2*pi*u2) is standard normal. For example, u1 = 0.5
            // gives a radius of about 1.177, and u2 = 0.25 makes the sine 1, so the result is mu +
            // 1.177 * sigma.
            var rand_std_normal = Math.Sqrt(-2 * Math.Log(u1));

            return mu + (sigma * rand_std_normal * Math.Sin(2 * Math.PI * u2));
        }

        /// <summary>
        /// Vector2 unit circle sample method
        /// </summary>
        /// <returns>Vector2 with random number on unit circle of radius 1</returns>
        public static Vector2 NextUnit2D(this Random rnd)
        {
            // The angle is uniform in [0, 2*pi), so points spread evenly around the circle.
            var rand_angl = 2 * Math.PI * rnd.NextDouble();

            var cosval    = Math.Cos(rand_angl);
            var sinval    = Math.Sin(rand_angl);

            return new Vector2((float)cosval, (float)sinval);
        }
        
        /// <summary>
        /// Vector3 unit sphere sample method
        /// </summary>
        /// <returns>Vector3 with random number on unit sphere of radius 1</returns>
        public static Vector3 NextUnit3D(this Random rnd)
        {
            var rand_azim = 2 * Math.PI * rnd.NextDouble();
            // Taking the polar angle as acos of a uniform value in [-1, 1) makes cos(theta)
            // uniform. That spreads the points evenly over the sphere rather than bunching them at
            // the poles.
            var rand_polr = Math.Acos(2 * rnd.NextDouble() - 1);
            var sintheta  = Math.Sin(rand_polr);

            var cosazim   = sintheta * Math.Cos(rand_azim);
            var sinazim   = sintheta * Math.Sin(rand_azim);
            var cospolr   = Math.Cos(rand_polr);

            return new Vector3((float)cosazim, (float)sinazim, (float)cospolr);
        }

        /// <summary>
        /// Vector2 with random components in [0; 1) range
        /// </summary>
        /// <returns>2-dimensional vector with every component being a random number from 0 inclusive to 1 exclusive</returns>
        public static Vector2 NextVector2D(this Random rnd)
        {
            var x = rnd.NextDouble();
            var y = rnd.NextDouble();
            return new Vector2((float)x, (float)y);
        }

        /// <summary>
        /// Vector3 with random components in [0; 1) range
        /// </summary>
        /// <returns>3-dimensional vector with every component being a random number from 0 inclusive to 1 exclusive</returns>
        public static Vector3 NextVector3D(this Random rnd)
        {
            var x = rnd.NextDouble();
            var y = rnd.NextDouble();
            var z = rnd.NextDouble();
            return new Vector3((float)x, (float)y, (float)z);
        }
    }
}
