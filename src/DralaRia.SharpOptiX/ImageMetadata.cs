using System.Numerics;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    ///   <para>Image metadata.</para>
    /// </summary>
    public struct ImageMetadata
    {
        /// <summary>
        ///   <para>Initializes a new instance of the <see cref="ImageMetadata" /> struct.</para>
        /// </summary>
        /// <param name="width">The Width</param>
        /// <param name="height">The Height</param>
        /// <param name="spp">The Spp</param>
        /// <param name="bps">The Bps</param>
        public ImageMetadata(int width, int height, int spp, int bps)
        {
            this.width = width;
            this.height = height;
            this.spp = spp;
            this.bps = bps;
        }

        /// <summary>
        /// Public mutable fields feed the hash. Changing one on a copy used as a dictionary key
        /// makes it unfindable.
        /// </summary>
        public int width;
        public int height;
        public int spp;
        public int bps;

        /// <summary>
        ///   <para>Equalses the.</para>
        /// </summary>
        /// <param name="obj">The Obj<see cref="object" /></param>
        /// <returns>The <see cref="bool" /></returns>
        public override bool Equals(object obj)
        {
            // Compares exactly the four fields that GetHashCode mixes. Adding a field to one
            // method without the other breaks hashing of equal values.
            return obj is ImageMetadata metadata && width == metadata.width && height == metadata.height && spp == metadata.spp && bps == metadata.bps;
        }

        /// <summary>
        ///   <para>Gets the hash code.</para>
        /// </summary>
        /// <returns>The <see cref="int" /></returns>
        public override int GetHashCode()
        {
            // The multiply-add products overflow int on purpose and rely on wraparound. Compiled
            // in a checked context, these lines would throw OverflowException.
            int num = -801684289;
            num = (-1521134295 * num) + width.GetHashCode();
            num = (-1521134295 * num) + height.GetHashCode();
            num = (-1521134295 * num) + spp.GetHashCode();
            return (-1521134295 * num) + bps.GetHashCode();
        }

        /// <summary>
        ///   <para>Deconstructs the.</para>
        /// </summary>
        /// <param name="width">The Width<see cref="int" /></param>
        /// <param name="height">The Height<see cref="int" /></param>
        /// <param name="spp">The Spp<see cref="int" /></param>
        /// <param name="bps">The Bps<see cref="int" /></param>
        public void Deconstruct(out int width, out int height, out int spp, out int bps)
        {
            // Out order matches the constructor, so var (w, h, s, b) = m mirrors construction.
            width = this.width;
            height = this.height;
            spp = this.spp;
            bps = this.bps;
        }
    }
}
