/*
 * Turns each talent effect into a tintable sprite by building a point-in-shape predicate and
 * sampling it. Get looks up a static cache keyed by effect. On a miss, Describe composes
 * primitives (capsule segments, discs, rings, arcs, polygons) with Union and Rotate. Render then
 * samples the result on a 64x64 grid into a white texture whose alpha is the covered fraction of
 * each pixel. Coordinates are pixels with the origin at the bottom left, and cache entries are
 * never removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalentForge
{
	/// <summary>
	/// Generates one generic, antialiased icon per talent effect, drawn
	/// procedurally as a white alpha mask so that it can be tinted.
	///
	/// Shapes are tested per point at 3x3 subsamples for smooth edges.
	/// </summary>
	public static class IconFactory
	{
		/// <summary>
		/// Rotate pivots on Size/2, but the coordinates in Describe are hard-coded for 64, so
		/// changing Size alone would misplace every shape.
		/// </summary>
		const int Size = 64;
		static readonly Dictionary<TalentEffect, Sprite> Cache =
			new Dictionary<TalentEffect, Sprite>();

		public static Sprite Get(TalentEffect effect)
		{
			// A hit returns the same Sprite instance, so every caller shares one texture per
			// effect.
			if (Cache.TryGetValue(effect, out Sprite cached))
			{
				return cached;
			}

			// The first request per effect pays the full cost of 64*64*9 = 36,864 shape
			// evaluations.
			Sprite sprite = Render(Describe(effect));
			Cache[effect] = sprite;
			return sprite;
		}

		// ------------------------------------------------------------
		// Shape primitives (pixel space, y grows upward)
		// ------------------------------------------------------------

		delegate bool Shape(Vector2 p);

		static Shape Seg(float x0, float y0, float x1, float y1, float width)
		{
			Vector2 a = new Vector2(x0, y0);
			Vector2 b = new Vector2(x1, y1);
			// This makes a capsule with rounded ends. For example, Seg(32, 22, 32, 9, 6) accepts
			// points within 3 px of that vertical segment.
			return p => DistanceToSegment(p, a, b) <= width / 2f;
		}

		static Shape Circ(float cx, float cy, float r)
		{
			Vector2 c = new Vector2(cx, cy);
			// Comparing squared lengths avoids a square root per sample.
			return p => (p - c).sqrMagnitude <= r * r;
		}

		static Shape Ring(float cx, float cy, float r, float width)
		{
			Vector2 c = new Vector2(cx, cy);
			// Accepts a band of the given width centred on radius r, so the hole of the ring stays
			// transparent.
			return p => Mathf.Abs((p - c).magnitude - r) <= width / 2f;
		}

		static Shape Arc(float cx, float cy, float r, float width,
			float fromDeg, float toDeg)
		{
			Vector2 c = new Vector2(cx, cy);
			return p =>
			{
				Vector2 d = p - c;
				if (Mathf.Abs(d.magnitude - r) > width / 2f)
				{
					return false;
				}
				// The angle is normalised to [0, 360) so it can be compared with bounds that get
				// the same wrap.
				float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
				if (angle < 0f) angle += 360f;
				float a = fromDeg < 0f ? fromDeg + 360f : fromDeg;
				float b = toDeg < 0f ? toDeg + 360f : toDeg;
				// If from ≤ to, the range is inclusive. Otherwise it wraps through 0°. For
				// example, the bow's Arc(-62, 62) gives a = 298 and b = 62, which accepts angle ≥
				// 298 or ≤ 62: the right-facing third of the ring.
				return a <= b ? angle >= a && angle <= b : angle >= a || angle <= b;
			};
		}

		/// <summary>Point-in-polygon test by ray casting.</summary>
		static Shape Poly(params float[] xy)
		{
			// Values are read as x,y pairs, and an odd trailing value is dropped by the integer
			// division.
			Vector2[] pts = new Vector2[xy.Length / 2];
			for (int i = 0; i < pts.Length; i++)
			{
				pts[i] = new Vector2(xy[i * 2], xy[i * 2 + 1]);
			}

			return p =>
			{
				bool inside = false;
				int j = pts.Length - 1;
				// j trails i and starts at the last vertex, so the final edge closes the polygon.
				for (int i = 0; i < pts.Length; j = i++)
				{
					// This is the even-odd rule. The edge must straddle the horizontal line
					// through p, which also keeps the divisor nonzero. The crossing must also lie
					// right of p. Each such crossing flips the result, so self-overlapping parts
					// toggle.
					if ((pts[i].y > p.y) != (pts[j].y > p.y) &&
						p.x < (pts[j].x - pts[i].x) * (p.y - pts[i].y) /
							(pts[j].y - pts[i].y) + pts[i].x)
					{
						inside = !inside;
					}
				}
				return inside;
			};
		}

		static Shape Rotate(Shape s, float degrees)
		{
			Vector2 center = new Vector2(Size / 2f, Size / 2f);
			// The sample point is turned by -degrees around the centre, so the shape appears
			// turned by +degrees, counterclockwise with y up.
			float rad = -degrees * Mathf.Deg2Rad;
			float cos = Mathf.Cos(rad);
			float sin = Mathf.Sin(rad);

			return p =>
			{
				Vector2 d = p - center;
				return s(new Vector2(d.x * cos - d.y * sin, d.x * sin + d.y * cos) + center);
			};
		}

		static Shape Union(params Shape[] shapes)
		{
			return p =>
			{
				// The first hit short-circuits, so the order of shapes changes only cost, never
				// the result.
				foreach (Shape s in shapes)
				{
					if (s(p))
					{
						return true;
					}
				}
				return false;
			};
		}

		static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
		{
			Vector2 ab = b - a;
			// The projection parameter is clamped to [0, 1], so the distance is measured to the
			// nearest point on the segment rather than the infinite line.
			float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
			return Vector2.Distance(p, a + ab * t);
		}

		// ------------------------------------------------------------
		// Shapes per effect
		// ------------------------------------------------------------

		static Shape SwordShape()
		{
			return Union(
				Poly(32, 60, 38, 52, 38, 22, 26, 22, 26, 52),      // blade
				Seg(17, 22, 47, 22, 5),                             // guard
				Seg(32, 22, 32, 9, 6),
				Circ(32, 7, 4));                                    // pommel
		}

		static Shape AxeShape()
		{
			return Union(
				Seg(26, 6, 26, 58, 5),                              // handle
				Poly(26, 58, 52, 52, 56, 30, 26, 34));              // blade
		}

		static Shape Describe(TalentEffect effect)
		{
			switch (effect)
			{
				case TalentEffect.MeleeDamage:
					// The two copies are turned ±38° about the icon centre and cross there.
					return Union(Rotate(SwordShape(), 38), Rotate(SwordShape(), -38));
				case TalentEffect.SwordDamage:
					return SwordShape();
				case TalentEffect.AxeDamage:
					return AxeShape();
				case TalentEffect.ClubDamage:
					return Poly(29, 4, 35, 4, 40, 34, 49, 46, 45, 58, 32, 62, 19, 58,
						15, 46, 24, 34);
				case TalentEffect.KnifeDamage:
					return Union(
						Poly(32, 60, 40, 36, 24, 36),
						Seg(20, 35, 44, 35, 4),
						Seg(32, 35, 32, 14, 7),
						Circ(32, 12, 4));
				case TalentEffect.BowDamage:
					return Union(
						Arc(18, 32, 26, 5, -62, 62),
						Seg(18 + 26 * Mathf.Cos(62 * Mathf.Deg2Rad),
							32 + 26 * Mathf.Sin(62 * Mathf.Deg2Rad),
							18 + 26 * Mathf.Cos(62 * Mathf.Deg2Rad),
							32 - 26 * Mathf.Sin(62 * Mathf.Deg2Rad), 2),
						Seg(14, 32, 52, 32, 3),
						Poly(60, 32, 50, 39, 50, 25));
				case TalentEffect.CrossbowDamage:
					return Union(
						Arc(32, 22, 26, 5, 20, 160),
						Seg(32, 8, 32, 50, 6),
						Seg(32 + 26 * Mathf.Cos(20 * Mathf.Deg2Rad),
							22 + 26 * Mathf.Sin(20 * Mathf.Deg2Rad),
							32 - 26 * Mathf.Cos(20 * Mathf.Deg2Rad),
							22 + 26 * Mathf.Sin(20 * Mathf.Deg2Rad), 2),
						Poly(32, 62, 26, 50, 38, 50));
				case TalentEffect.RangedDamage:
					return Union(
						Ring(32, 32, 26, 5),
						Ring(32, 32, 14, 4),
						Circ(32, 32, 4.5f),
						Seg(32, 2, 32, 12, 3),
						Seg(32, 52, 32, 62, 3),
						Seg(2, 32, 12, 32, 3),
						Seg(52, 32, 62, 32, 3));
				case TalentEffect.MagicDamage:
					return Poly(
						32, 62, 38, 38, 62, 32,
						38, 26, 32, 2, 26, 26,
						2, 32, 26, 38);
				case TalentEffect.ElementalDamage:
					return Poly(
						32, 62, 41, 48, 47, 36, 45, 22, 37, 6, 32, 15,
						27, 3, 19, 18, 17, 32, 23, 46);
				case TalentEffect.BloodDamage:
					return Union(
						Circ(32, 22, 17),
						Poly(16, 28, 48, 28, 32, 62));
				case TalentEffect.AllDamage:
					// Twelve points give a 24-vertex polygon alternating between radius 30 and
					// radius 15.
					return BurstShape(12, 30, 15);

				case TalentEffect.MaxHealth:
					return Union(
						Circ(21, 40, 14),
						Circ(43, 40, 14),
						Poly(8, 36, 56, 36, 32, 4));                // heart
				case TalentEffect.MaxStamina:
					return Poly(39, 62, 13, 32, 28, 32, 22, 2, 51, 36, 35, 36);
				case TalentEffect.MaxEitr:
					return Poly(32, 62, 52, 36, 32, 2, 12, 36);
				case TalentEffect.RunSpeed:
					return Union(
						Seg(10, 52, 28, 32, 7),
						Seg(28, 32, 10, 12, 7),
						Seg(32, 52, 50, 32, 7),
						Seg(50, 32, 32, 12, 7));
				case TalentEffect.ArmorBonus:
					return Poly(10, 58, 54, 58, 54, 32, 32, 4, 10, 32);  // shield

				case TalentEffect.Experience:
					return BurstShape(5, 31, 13);
				case TalentEffect.MiningDamage:
					return Rotate(Union(
						Seg(32, 4, 32, 48, 5),
						Arc(32, 24, 26, 8, 15, 165),
						Poly(4, 20, 10, 30, 14, 22),
						Poly(60, 20, 54, 30, 50, 22)), 40);
				case TalentEffect.ChoppingDamage:
					return Union(Rotate(AxeShape(), -22), Seg(6, 6, 58, 6, 7));
				case TalentEffect.HarvestYield:
					return Union(
						Seg(32, 4, 32, 46, 3),      // stalk
						Circ(32, 54, 6),
						Circ(23, 44, 6),
						Circ(41, 44, 6),
						Circ(24, 31, 5.5f),
						Circ(40, 31, 5.5f));
				case TalentEffect.FoodDuration:
					return Union(
						Circ(38, 38, 18),
						Seg(26, 26, 10, 10, 8),     // spoon handle
						Circ(7, 14, 5),             // ember
						Circ(14, 7, 5));
				case TalentEffect.AmmoSave:
					return Union(
						Seg(10, 10, 48, 48, 5),
						Poly(60, 60, 42, 54, 54, 42),
						Poly(10, 10, 8, 24, 24, 8),
						Arc(44, 20, 12, 5, 90, 360));
				case TalentEffect.LifeSteal:
					return Union(
						Poly(8, 58, 30, 58, 19, 8),     // fang
						Poly(34, 58, 56, 58, 45, 8));
				case TalentEffect.HealthRegen:
					return Union(Seg(32, 8, 32, 56, 13), Seg(8, 32, 56, 32, 13));
				case TalentEffect.StaminaRegen:
					return Union(
						Arc(32, 32, 21, 7, 40, 320),
						Poly(54, 44, 62, 24, 42, 28));
				case TalentEffect.ElementalResist:
					return Union(
						Seg(32, 4, 32, 60, 5),
						Seg(6, 18, 58, 46, 5),
						Seg(6, 46, 58, 18, 5),
						Circ(32, 32, 7));

				// Effects without a case of their own share this shape.
				default:
					return Union(
						Poly(4, 32, 20, 48, 40, 48, 46, 32, 40, 16, 20, 16),
						Poly(44, 32, 60, 50, 60, 14));
			}
		}

		static Shape BurstShape(int points, float outer, float inner)
		{
			// Each of the 2*points vertices needs an x and a y.
			float[] xy = new float[points * 4];
			for (int i = 0; i < points * 2; i++)
			{
				float r = i % 2 == 0 ? outer : inner;
				// Vertices are spaced evenly, starting on an outer tip at angle 0 and alternating
				// outer and inner radii. With 5 points there are 10 vertices 36° apart, and vertex
				// 1 sits at 36° on radius 13.
				float angle = i / (points * 2f) * Mathf.PI * 2f;
				xy[i * 2] = 32 + Mathf.Cos(angle) * r;
				xy[i * 2 + 1] = 32 + Mathf.Sin(angle) * r;
			}
			return Poly(xy);
		}

		// ------------------------------------------------------------
		// Rasterisation with 3x3 supersampling
		// ------------------------------------------------------------

		static Sprite Render(Shape shape)
		{
			// Without mipmaps, bilinear filtering smooths scaling. Clamp keeps samples at one edge
			// from blending with the opposite edge.
			Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp
			};

			Color[] pixels = new Color[Size * Size];
			for (int y = 0; y < Size; y++)
			{
				for (int x = 0; x < Size; x++)
				{
					int hits = 0;
					for (int sy = 0; sy < 3; sy++)
					{
						for (int sx = 0; sx < 3; sx++)
						{
							// The subsample centres sit at 1/6, 1/2 and 5/6 of each pixel, so
							// alpha comes in ninths. For example, 4 hits give 4/9 ≈ 0.44.
							Vector2 p = new Vector2(x + (sx + 0.5f) / 3f,
								y + (sy + 0.5f) / 3f);
							if (shape(p))
							{
								hits++;
							}
						}
					}
					// Row-major order from the bottom row matches what SetPixels expects for a
					// Texture2D.
					pixels[y * Size + x] = new Color(1, 1, 1, hits / 9f);
				}
			}

			tex.SetPixels(pixels);
			tex.Apply();
			// With the pivot at the centre and 100 pixels per unit, the sprite is 0.64 units
			// square.
			return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
		}
	}
}
