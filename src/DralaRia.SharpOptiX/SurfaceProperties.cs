/*
 * Holds surface grid settings: a size, X and Z ranges, wrap flags and a floor level, where
 * HasFloor is true only when FloorLevel is neither NaN nor its default float.MinValue.
 */
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public class SurfaceProperties
    {
        public bool HasFloor => !float.IsNaN(FloorLevel) && FloorLevel > float.MinValue;

        public UIntVector2 Size { get; set; } = new UIntVector2(0);

        public Vector2 XRange { get; set; } = new Vector2(0);

        public Vector2 ZRange { get; set; } = new Vector2(0);

        public float FloorLevel { get; set; } = float.MinValue;

        public bool WrapU { get; set; } = false;

        public bool WrapV { get; set; } = false;
    }
}
