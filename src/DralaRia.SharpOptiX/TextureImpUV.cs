using System;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
	public partial class Texture7UV
	{
		#region Methods

		/// <summary>
		/// Flat tilt-map recipe: slopes (tangents of the tilt angles) of the height map along u (along a row) and v (along a column),
		/// each side of the map running from -1 to 1; central differences inside the map, one-sided at its edges.
		/// </summary>
		/// <param name="texData">Height map, width * height floats, row after row.</param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns>Tilt map, (tan(theta), tan(phi)) for each texel.</returns>
		private static unsafe Vector2[] CreateFlatNormalTiltMap_internal(IntPtr texData, int width, int height)
		{
			// texData must point to at least width * height floats, row after row; the count is
			// not checked.
			float* h = (float*)texData.ToPointer();
			Vector2[] uvData = new Vector2[(long)width * (long)height];

			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// Slope per texel times half the texel count gives slope per unit on a side of
					// length 2. For width 256 the factor is 128.
					uvData[(long)y * width + x] = new Vector2(
						0.5f * width * SlopeU(h, width, x, y, false),
						0.5f * height * SlopeV(h, width, height, x, y));
				}
			}
			return uvData;
		}

		/// <summary>
		/// Spherical tilt-map recipe: slopes of the height map on a unit sphere, u (along a row) running around the longitude
		/// (wrapped at the map edges), v (along a column) along the latitude from pole to pole.
		/// </summary>
		/// <param name="texData">Height map, width * height floats, row after row.</param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns>Tilt map, (tan(theta), tan(phi)) for each texel.</returns>
		private static unsafe Vector2[] CreateSphericalNormalTiltMap_internal(IntPtr texData, int width, int height)
		{
			float* h = (float*)texData.ToPointer();
			Vector2[] uvData = new Vector2[(long)width * (long)height];

			for (int y = 0; y < height; y++)
			{
				// Texel arc lengths: 2 pi cos(latitude) / width along u, pi / height along v.
				double lat = Math.PI * ((y + 0.5) / height - 0.5);
				// su grows toward the poles, where a texel spans less arc along u.
				float su = (float)(width / (2.0 * Math.PI * Math.Cos(lat)));
				float sv = (float)(height / Math.PI);

				for (int x = 0; x < width; x++)
				{
					uvData[(long)y * width + x] = new Vector2(
						su * SlopeU(h, width, x, y, true),
						sv * SlopeV(h, width, height, x, y));
				}
			}
			return uvData;
		}

		/// <summary>
		/// Height change per texel along a row, the row wrapped or not.
		/// </summary>
		private static unsafe float SlopeU(float* h, int width, int x, int y, bool wrap)
		{
			float* row = h + (long)y * width;
			if (wrap)
			{
				// width is added before % because C# keeps the sign of a negative operand; at x =
				// 0 the left neighbour becomes width - 1.
				return 0.5f * (row[(x + 1) % width] - row[(x + width - 1) % width]);
			}

			int x0 = x > 0 ? x - 1 : x;
			int x1 = x < width - 1 ? x + 1 : x;
			// At an edge the difference is one-sided over one texel. A width of 1 gives x0 == x1
			// and a slope of 0.
			return x1 > x0 ? (row[x1] - row[x0]) / (x1 - x0) : 0f;
		}

		/// <summary>
		/// Height change per texel along a column.
		/// </summary>
		private static unsafe float SlopeV(float* h, int width, int height, int x, int y)
		{
			int y0 = y > 0 ? y - 1 : y;
			int y1 = y < height - 1 ? y + 1 : y;
			// Same edge rule as SlopeU; a single-row map gives 0.
			return y1 > y0 ? (h[(long)y1 * width + x] - h[(long)y0 * width + x]) / (y1 - y0) : 0f;
		}
		#endregion
	}
}
