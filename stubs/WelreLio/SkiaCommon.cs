// Stand-in for the maker's Skia helper library (WelreLio.SkiaCommon), which can't be had: emoji
// clusters found in the text, typefaces through SkiaSharp's font manager, and metadata and
// raster-drawn text on a canvas.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using SkiaSharp;

namespace WelreLio.SkiaCommon
{
	public class SkiaTextHelper
	{
		public static SkiaTextHelper Instance { get; } = new SkiaTextHelper();

		private SKTypeface emojiTypeface;

		/// <summary>
		/// Reports the UTF-16 index and length of every emoji grapheme cluster in the text: pictographs,
		/// ZWJ sequences, skin tones, flags and keycaps.
		/// </summary>
		public void FindAllEmoji(string text, Action<int, int> found)
		{
			if (String.IsNullOrEmpty(text))
			{
				return;
			}
			var enumerator = StringInfo.GetTextElementEnumerator(text);
			while (enumerator.MoveNext())
			{
				string element = enumerator.GetTextElement();
				if (IsEmoji(element))
				{
					found(enumerator.ElementIndex, element.Length);
				}
			}
		}

		private static bool IsEmoji(string element)
		{
			Rune first = Rune.GetRuneAt(element, 0);
			int value = first.Value;
			if (element.Contains('\uFE0F') || element.Contains('\u20E3'))
			{
				return true;
			}
			return (value >= 0x1F000 && value <= 0x1FAFF) || (value >= 0x2600 && value <= 0x27BF) || (value >= 0x1F1E6 && value <= 0x1F1FF);
		}

		/// <summary>
		/// The glyphs that the emoji typeface has for the emoji in the text.
		/// </summary>
		public ushort[] GetEmojiGlyphs(string text)
		{
			var typeface = GetEmojiTypeface();
			var glyphs = new List<ushort>();
			if (typeface == null || typeface == SKTypeface.Default)
			{
				return glyphs.ToArray();
			}
			using (var font = new SKFont(typeface))
			{
				FindAllEmoji(text, (index, length) =>
				{
					foreach (ushort glyph in font.GetGlyphs(text.Substring(index, length)))
					{
						if (glyph != 0)
						{
							glyphs.Add(glyph);
						}
					}
				});
			}
			return glyphs.ToArray();
		}

		/// <summary>
		/// A colour-emoji typeface, or the default typeface when none is installed.
		/// </summary>
		public SKTypeface GetEmojiTypeface()
		{
			if (emojiTypeface == null)
			{
				emojiTypeface = SKFontManager.Default.MatchCharacter(0x1F600) ?? SKTypeface.Default;
			}
			return emojiTypeface;
		}

		/// <summary>
		/// A typeface of the family (or a fallback) that has the first character of the text; never null.
		/// </summary>
		public SKTypeface GetTypefaceForString(string familyName, int weight, SKFontStyleWidth width, SKFontStyleSlant slant, string[] bcp47, string text)
		{
			int codepoint = String.IsNullOrEmpty(text) ? ' ' : Rune.GetRuneAt(text, 0).Value;
			return SKFontManager.Default.MatchCharacter(familyName, weight, (int)width, slant, bcp47, codepoint)
				?? SKTypeface.FromFamilyName(familyName, weight, (int)width, slant)
				?? SKTypeface.Default;
		}
	}

	public static class SKCanvasExtensions
	{
		private const float RasterScale = 4;

		private static readonly ConditionalWeakTable<SKCanvas, Dictionary<string, string>> metadata = new ConditionalWeakTable<SKCanvas, Dictionary<string, string>>();

		public static void SetMetadata(this SKCanvas canvas, string key, string value)
		{
			var values = metadata.GetOrCreateValue(canvas);
			lock (values)
			{
				values[key] = value;
			}
		}

		public static string GetMetadata(this SKCanvas canvas, string key)
		{
			if (metadata.TryGetValue(canvas, out var values))
			{
				lock (values)
				{
					return values.TryGetValue(key, out string value) ? value : null;
				}
			}
			return null;
		}

		/// <summary>
		/// Draws the text through a raster image, with its baseline at (x, y), for backends (such as PDF)
		/// that can't embed colour glyphs.
		/// </summary>
		public static void DrawTextAsImage(this SKCanvas canvas, string text, float x, float y, SKPaint paint)
		{
			using (var font = paint.ToFont())
			{
				font.Size *= RasterScale;
				float width = font.MeasureText(text, paint);
				var metrics = font.Metrics;
				int pixelWidth = (int)Math.Ceiling(width) + 1;
				int pixelHeight = (int)Math.Ceiling(metrics.Descent - metrics.Ascent) + 1;
				if (pixelWidth <= 1 || pixelHeight <= 1)
				{
					return;
				}
				using (var bitmap = new SKBitmap(pixelWidth, pixelHeight))
				using (var bitmapCanvas = new SKCanvas(bitmap))
				{
					bitmapCanvas.Clear(SKColors.Transparent);
					bitmapCanvas.DrawText(text, 0, -metrics.Ascent, font, paint);
					using (var image = SKImage.FromBitmap(bitmap))
					{
						var dest = SKRect.Create(x, y + metrics.Ascent / RasterScale, pixelWidth / RasterScale, pixelHeight / RasterScale);
						canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
					}
				}
			}
		}
	}
}
