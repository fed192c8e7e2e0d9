/*
 * Holds a document theme made of five core colors, a default font family and weight, and overrides
 * per paragraph type for font, weight, italics, justification and heading lines. Colors are stored
 * as SKColor fields but go to JSON through hex-string properties. Newtonsoft JSON serves as the
 * storage, copy and comparison format for GetJson, FromJson, Clone and HasSameSettings. Getters
 * fall back to defaults when a type has no entry, and setters send the Normal type's font and
 * weight to the default fields. ApplyTo pushes the colors into a KezaColors instance, and GetCSS
 * turns the whole theme into a stylesheet plus a font URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Keza.View
{
	public class Theme
	{
		#region static
		/// <summary>
		/// Single shared source of default colors; SetDefaultColors reads from this one instance
		/// for every Theme.
		/// </summary>
		static KezaColors defaultKezaColors = new KezaColors();
		/// <summary>
		/// Prefix of the font stylesheet address that GetCSS builds; family specs are appended
		/// after it, joined by '|'.
		/// </summary>
		public static string baseURL = "https://fonts.googleapis.com/css?family=";
		#endregion

		public string Name;

		/// <summary>
		/// Kept out of JSON; TextColorString carries this value under the name TextColor instead.
		/// </summary>
		[JsonIgnore]
		public SkiaSharp.SKColor TextColor;

		[JsonProperty(PropertyName = "TextColor")]
		public string TextColorString
		{
			get
			{
				// Eight uppercase hex digits; GetCSS reads the first six as red, green and blue
				// pairs, and X8 keeps leading zeros so those offsets hold.
				return TextColor.ToRGBAInt().ToString("X8");
			}
			// HexNumber parsing lets eight digits wrap into the sign bit, so a value such as
			// FFFFFFFF parses to -1 and round-trips with the getter; a non-hex string throws.
			set => TextColor = SKColorExtensions.FromRGBAInt(int.Parse(value, NumberStyles.HexNumber));
		}

		[JsonIgnore]
		public SkiaSharp.SKColor BackgroundColor;

		[JsonProperty(PropertyName = "BackgroundColor")]
		public string BackgroundColorString
		{
			get
			{
				return BackgroundColor.ToRGBAInt().ToString("X8");
			}

			set => BackgroundColor = SKColorExtensions.FromRGBAInt(int.Parse(value, NumberStyles.HexNumber));
		}

		[JsonIgnore]
		public SkiaSharp.SKColor LinkColor;

		[JsonProperty(PropertyName = "LinkColor")]
		public string LinkColorString
		{
			get
			{
				return LinkColor.ToRGBAInt().ToString("X8");
			}

			set => LinkColor = SKColorExtensions.FromRGBAInt(int.Parse(value, NumberStyles.HexNumber));
		}

		[JsonIgnore]
		public SkiaSharp.SKColor DesktopColor;

		[JsonProperty(PropertyName = "DesktopColor")]
		public string DesktopColorString
		{
			get
			{
				return DesktopColor.ToRGBAInt().ToString("X8");
			}

			set => DesktopColor = SKColorExtensions.FromRGBAInt(int.Parse(value, NumberStyles.HexNumber));
		}

		[JsonIgnore]
		public SkiaSharp.SKColor PaperEdgeColor;

		[JsonProperty(PropertyName = "PaperEdgeColor")]
		public string PaperEdgeColorString
		{
			get
			{
				return PaperEdgeColor.ToRGBAInt().ToString("X8");
			}

			set => PaperEdgeColor = SKColorExtensions.FromRGBAInt(int.Parse(value, NumberStyles.HexNumber));
		}

		/// <summary>
		/// The constructor puts a single null here, which GetCSS treats as a request for the
		/// typeface manager's variable-width family.
		/// </summary>
		public string[] DefaultFontFamilies;
		public int DefaultFontWeight;
		/// <summary>
		/// Overrides per paragraph type. A missing key makes the matching Get method fall back to a
		/// default.
		/// </summary>
		public readonly Dictionary<ParagraphType, HeadingLinesType> HeadingLinesTypeDict = new Dictionary<ParagraphType, HeadingLinesType>();
		public readonly Dictionary<ParagraphType, Justification> JustificationDict = new Dictionary<ParagraphType, Justification>();
		public readonly Dictionary<ParagraphType, string[]> FontFamiliesDict = new Dictionary<ParagraphType, string[]>();
		public readonly Dictionary<ParagraphType, int> FontWeightDict = new Dictionary<ParagraphType, int>();
		public readonly Dictionary<ParagraphType, bool> FontItalicDict = new Dictionary<ParagraphType, bool>();

		/// <summary>
		/// Newtonsoft calls this parameterless constructor when deserializing, so any property
		/// absent from the JSON keeps the defaults set here.
		/// </summary>
		public Theme()
		{
			Name = null;
			SetDefaultColors();
			// One null entry rather than an empty array, so GetPrimaryFontFamily returns null
			// instead of indexing past the end.
			DefaultFontFamilies = new[] { (string)null };
			DefaultFontWeight = KezaViewConstants.NormalLineWeight;
		}

		private void SetDefaultColors()
		{
			TextColor = defaultKezaColors.NormalText;
			BackgroundColor = defaultKezaColors.Page;
			LinkColor = defaultKezaColors.LinkTextText;
			DesktopColor = defaultKezaColors.Desktop;
			PaperEdgeColor = defaultKezaColors.PaperEdge;
		}

		public string GetJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		public static Theme FromJson( string json)
		{
			return JsonConvert.DeserializeObject<Theme>(json);
		}

		/// <summary>
		/// Deep copy by serializing and reading back; the SKColor fields travel through their
		/// string properties.
		/// </summary>
		public Theme Clone()
		{
			return FromJson(GetJson());
		}

		/// <summary>
		/// Compares serialized JSON while ignoring Name: this theme briefly takes other's name so
		/// the two strings can differ only in settings, then restores its own.
		/// </summary>
		public bool HasSameSettings( Theme other)
		{
			string name = Name;
			Name = other.Name;
			bool same = GetJson() == other.GetJson();
			Name = name;
			return same;
		}

		public string GetPrimaryFontFamily(ParagraphType paragraphType)
		{
			// For a type with no entry this is DefaultFontFamilies[0], which may be null.
			return GetFontFamilies(paragraphType)[0];
		}

		public Justification GetJustification(ParagraphType paragraphType)
		{
			if (!JustificationDict.ContainsKey(paragraphType))
			{
				return Justification.Left;
			}

			return JustificationDict[paragraphType];
		}

		public bool GetFontItalic(ParagraphType paragraphType)
		{
			if (!FontItalicDict.ContainsKey(paragraphType))
			{
				return false;
			}

			return FontItalicDict[paragraphType];
		}

		public int GetFontWeight(ParagraphType paragraphType)
		{
			if (!FontWeightDict.ContainsKey(paragraphType))
			{
				// The range test depends on Heading1 through Heading6 being consecutive enum
				// values; unset headings get the heading weight rather than the default weight.
				if (paragraphType >= ParagraphType.Heading1 && paragraphType <= ParagraphType.Heading6)
				{
					return KezaViewConstants.HeadingLineWeight;
				}

				return DefaultFontWeight;
			}

			return FontWeightDict[paragraphType];
		}

		public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType)
		{
			if (!HeadingLinesTypeDict.ContainsKey(paragraphType))
			{
				return HeadingLinesType.None;
			}

			return HeadingLinesTypeDict[paragraphType];
		}

		public string[] GetFontFamilies(ParagraphType paragraphType)
		{
			if (FontFamiliesDict.ContainsKey(paragraphType))
			{
				return FontFamiliesDict[paragraphType];
			}

			return DefaultFontFamilies;
		}

		/// <summary>
		/// Core colors are written first because CalculateColorsFromCoreColors derives the
		/// remaining KezaColors values from them.
		/// </summary>
		public void ApplyTo(KezaColors kezaColors)
		{
			kezaColors.NormalText = TextColor;
			kezaColors.Page = BackgroundColor;
			kezaColors.LinkTextText = LinkColor;
			kezaColors.Desktop = DesktopColor;
			kezaColors.PaperEdge = PaperEdgeColor;
			kezaColors.CalculateColorsFromCoreColors();
		}

		public void SetFontFamily( ParagraphType paragraphType, string fontFamily)
		{
			// Normal is stored in the default fields, not the dictionary, so it also becomes the
			// fallback for every type without its own entry.
			if (paragraphType == ParagraphType.Normal)
			{
				DefaultFontFamilies = new[] { fontFamily };
				return;
			}

			// Replaces any earlier list for this type with a list of one element.
			FontFamiliesDict[paragraphType] = new[] { fontFamily };
		}

		public void SetJustification(ParagraphType paragraphType, Justification justification)
		{
			JustificationDict[paragraphType] = justification;
		}

		public void SetItalic(ParagraphType paragraphType, bool italic)
		{
			FontItalicDict[paragraphType] = italic;
		}

		public void SetFontWeight(ParagraphType paragraphType, int weight)
		{
			// Same routing as SetFontFamily: Normal sets the fallback weight that GetFontWeight
			// returns for non-heading types that have no entry.
			if (paragraphType == ParagraphType.Normal)
			{
				DefaultFontWeight = weight;
				return;
			}

			FontWeightDict[paragraphType] = weight;
		}
		
		public void SetHeadingLinesType(ParagraphType paragraphType, HeadingLinesType headingLinesType)
		{
			HeadingLinesTypeDict[paragraphType] = headingLinesType;
		}

		/// <summary>
		/// Resets all five colors to the defaults, then forces opaque black text (alpha 255).
		/// </summary>
		internal void ModifyColorsForPrint()
		{
			SetDefaultColors();
			TextColor = new SkiaSharp.SKColor(0, 0, 0, 255);
		}

		/// <summary>
		/// Turns two-digit hex channel strings into a CSS rgba() value; for example
		/// "33","66","99",0.4 gives rgba(51,102,153,0.4). InvariantCulture keeps the alpha's
		/// decimal separator a dot under every locale.
		/// </summary>
		public static string makeAlpha(string rr, string gg, string bb, double alpha)
		{
			int r = int.Parse(rr, NumberStyles.HexNumber);
			int g = int.Parse(gg, NumberStyles.HexNumber);
			int b = int.Parse(bb, NumberStyles.HexNumber);
			return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3})", r, g, b, alpha);
		}

		/// <summary>
		/// Prepares SVG markup for a base64 data URI: newlines become spaces, then the ASCII bytes
		/// are base64-encoded.
		/// </summary>
		public static string Cleaned(string x)
		{
			x = x.Replace("\n", " ");
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(x);
			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// Builds a stylesheet scoped to selector and returns, through cssLinkFontFamilies, a font
		/// URL covering the fixed-width, default and per-type families. Rules appended after the
		/// main block come later in the cascade, so per-type font, weight, italics and alignment
		/// override the generic h1-h6 rules.
		/// </summary>
		public string GetCSS(string selector, out string cssLinkFontFamilies, string selectorJustBackgroundColor = null)
		{
			// The first six hex digits are RRGGBB and alpha is dropped; "336699FF" gives
			// "#336699".
			var color = "#" + BackgroundColorString.Substring(0, 6);
			var colorF = "#" + TextColorString.Substring(0, 6);
			// Because this is a set, a family shared by several types, or one that matches the
			// default, yields one URL entry.
			HashSet<string> fontsToInclude = new HashSet<string>();
			string defaultFont = null;

			string fixedWidthFont = Type.TypefaceManager.Instance.FixedWidthFontFamily;
			// The fixed-width family is requested at the normal weight only, while the other
			// families also ask for the b, i and bi variants.
			fontsToInclude.Add($"{fixedWidthFont.Replace(' ', '+')}:{KezaViewConstants.NormalLineWeight}");
			// An explicit default family wins. Otherwise the typeface manager's variable-width
			// family is used. Spaces are turned into '+' only in the font URL.
			if (DefaultFontFamilies.Length > 0 && DefaultFontFamilies[0] != null)
			{
				defaultFont = DefaultFontFamilies[0];
			}
			else
			{
				defaultFont = Type.TypefaceManager.Instance.DefaultVariableWidthFontFamily;
			}

			fontsToInclude.Add($"{defaultFont.Replace(' ', '+')}:{KezaViewConstants.NormalLineWeight},b,i,bi");
			// Only types with an explicit family entry add to the URL; SetFontFamily never stores
			// Normal here.
			foreach (ParagraphType paragraphType in FontFamiliesDict.Keys)
			{
				string fontFamily = GetPrimaryFontFamily(paragraphType).Replace(' ', '+');
				fontFamily = $"{fontFamily}:{KezaViewConstants.NormalLineWeight},b,i,bi";
				fontsToInclude.Add(fontFamily);
			}

			var linkColorF = "#" + LinkColorString.Substring(0, 6);
			// The text color at falling opacities: 0.4 for table borders, 0.3 for header cells and
			// icon backdrops, 0.2 for code borders and 0.1 for code backgrounds.
			var transparentColor = makeAlpha(TextColorString.Substring(0, 2),
				TextColorString.Substring(2, 2),
				TextColorString.Substring(4, 2),
				0.4);

			var hintColor = makeAlpha(TextColorString.Substring(0, 2),
				TextColorString.Substring(2, 2),
				TextColorString.Substring(4, 2),
				0.3);

			var transparentTransparentColor = makeAlpha(TextColorString.Substring(0, 2),
				TextColorString.Substring(2, 2),
				TextColorString.Substring(4, 2),
				0.2);

			var transparentTransparentTransparentColor = makeAlpha(TextColorString.Substring(0, 2),
				TextColorString.Substring(2, 2),
				TextColorString.Substring(4, 2),
				0.1);


			// Example: families Some Font and Mono give baseURL followed by
			// Mono:W|Some+Font:W,b,i,bi, where W is NormalLineWeight; entry order follows the
			// set's enumeration.
			cssLinkFontFamilies = $"{baseURL}{String.Join("|", fontsToInclude)}";
			var quote = "\"";
			// Icon shown after links whose href contains brain:, filled with the hint color behind
			// and the page color in front.
			var backLinkImageString = "<svg version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' x='0px' y='0px' " +
			 "width='0.8em' height='0.8em' " + "viewBox='0 0 300 300' xml:space='preserve'>\r\n<path transform='scale(3)' d='M 0 30 C 0 10, 10 0, 30 0 L 70 0 C 90 0, 100 10, 100 30 L 100 70 C 100 90, 90 100, 70 100 L 30 100 C 10 100, 0 90, 0 70 L 0 30' style='fill: " + hintColor + "' />" +
			 "\r\n<path d='M 180,60 L 180,240 L 90,150 z' style='fill: " + color + ";'/></svg>";
			// Encoded as a base64 data URI so the markup can sit inside the quoted CSS url().
			var backLinkImageString64 = "data:image/svg+xml;base64," + Cleaned(backLinkImageString);
			// Icon shown after links whose href contains http, using the same backdrop and fill
			// colors.
			var webImageString = "<svg version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' x='0px' y='0px' " +
			 "width='0.75em' height='0.75em' " + "viewBox='0 0 300 300' xml:space='preserve'>\r\n" +
			 "<path transform='scale(3)' d='M 0 30 C 0 10, 10 0, 30 0 L 70 0 C 90 0, 100 10, 100 30 L 100 70 C 100 90, 90 100, 70 100 L 30 100 C 10 100, 0 90, 0 70 L 0 30' style='fill: " + hintColor + "' />" +
			 "\r\n<path transform='scale(2.083)' d='M52.963,27.268L116.647,27.268L116.647,91.587L90.724,65.664L16.444,139.945L3.801,127.303L78.115,52.989L52.963,27.268Z' style='fill: " + color + ";'/></svg>";
			var webImageString64 = "data:image/svg+xml;base64," + Cleaned(webImageString);

			// Doubled braces are literal CSS braces in this interpolated string. An img whose src
			// contains $width=Np is capped at N percent of the 90% default, so $width=25p gives
			// 0.25*90% = 22.5%. Table headers use the page color on the hint color.
			var css = $@"
{selector} {{
  padding: 5%;
  line-height: 1.4;
}}
{selector} img {{
  max-width: 90%;
}}
{selector} img[src*='$width=5p'] {{
  max-width: calc(0.05*90%);
}}
{selector} img[src*='$width=10p'] {{
  max-width: calc(0.10*90%);
}}
{selector} img[src*='$width=15p'] {{
  max-width: calc(0.15*90%);
}}
{selector} img[src*='$width=20p'] {{
  max-width: calc(0.20*90%);
}}
{selector} img[src*='$width=25p'] {{
  max-width: calc(0.25*90%);
}}
{selector} img[src*='$width=30p'] {{
  max-width: calc(0.30*90%);
}}
{selector} img[src*='$width=35p'] {{
  max-width: calc(0.35*90%);
}}
{selector} img[src*='$width=40p'] {{
  max-width: calc(0.40*90%);
}}
{selector} img[src*='$width=45p'] {{
  max-width: calc(0.45*90%);
}}
{selector} img[src*='$width=50p'] {{
  max-width: calc(0.50*90%);
}}
{selector} img[src*='$width=55p'] {{
  max-width: calc(0.55*90%);
}}
{selector} img[src*='$width=60p'] {{
  max-width: calc(0.60*90%);
}}
{selector} img[src*='$width=65p'] {{
  max-width: calc(0.65*90%);
}}
{selector} img[src*='$width=70p'] {{
  max-width: calc(0.70*90%);
}}
{selector} img[src*='$width=75p'] {{
  max-width: calc(0.75*90%);
}}
{selector} img[src*='$width=80p'] {{
  max-width: calc(0.80*90%);
}}
{selector} img[src*='$width=85p'] {{
  max-width: calc(0.85*90%);
}}
{selector} img[src*='$width=90p'] {{
  max-width: calc(0.90*90%);
}}
{selector} img[src*='$width=95p'] {{
  max-width: calc(0.95*90%);
}}
{selector} img[src*='$width=100p'] {{
  max-width: calc(1.0*90%);
}}
{selector} li.task-list-item {{
  list-style-type: none;
}}

{selector} a {{
  text-decoration: none;
  color: {linkColorF};
}}

{selector} a[href*={quote}brain:{quote}]::after {{
  content: url({quote}{backLinkImageString64}{quote});
  padding: 0.125em;
}}
{selector} a[href*={quote}http{quote}]::after {{
  content: url({quote}{webImageString64}{quote});
  padding: 0.125em;
}}

{selector} h1 {{
  font-size: 2.5em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}
{selector} h2 {{
  font-size: 2.0em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}
{selector} h3 {{
  font-size: 1.5em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}
{selector} h4 {{
  font-size: 1.0em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}
{selector} h5 {{
  font-size: 1.0em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}
{selector} h6 {{
  font-size: 1.0em;
  margin-block-start: 1em;
  margin-block-end: 1em;
  font-weight: 700;
  font-style: normal;
}}

{selector} th {{
  color: {color};
  background-color: {hintColor};
}}
{selector} table, {selector} td, {selector} tr {{
  border: 1px solid {transparentColor};
  border-collapse: collapse;
}}
{selector} th, {selector} td, {selector} tr {{
  padding-left: 0.5em;
  padding-right: 0.5em;
}}

{selector} code {{
  border: 1px solid {transparentTransparentColor};
  background-color: {transparentTransparentTransparentColor};
  font-family: {fixedWidthFont};
}}

{selector} {{
  background-color: {color};
  color: {colorF};
}}
";
			// This optional second selector gets the page background color only, without fonts or
			// padding.
			if (selectorJustBackgroundColor != null)
			{
				css += "\r\n" + selectorJustBackgroundColor + " {" + "\r\n  background-color: " + color + ";\r\n}";
			}

			// Sets the body font for the whole scope; the heading rules appended below can
			// override it.
			if (defaultFont != null)
			{
				css += "\r\n" + selector + " {\r\n  font-family: '" + defaultFont + "';\r\n}\r\n";
			}

			// Each type with a font, weight, italic or justification entry gets one rule;
			// heading-line entries are handled separately below.
			foreach (ParagraphType t in FontFamiliesDict.Keys.Union(FontWeightDict.Keys).Union(FontItalicDict.Keys).Union(JustificationDict.Keys))
			{
				// A type with no family entry may resolve to a null DefaultFontFamilies[0], so the
				// resolved default font stands in.
				string fontFamily = GetPrimaryFontFamily(t) ?? defaultFont;
				string headingTag = KezaUtilities.GetHtmlTagFromParagraphType(t);
				// An empty tag means the type has no HTML element to target, so no rule is
				// written.
				if (headingTag != "")
				{
					int weight = GetFontWeight(t);
					// Non-italic types emit nothing, which leaves the earlier font-style: normal
					// of the h1-h6 rules in force.
					string italics = GetFontItalic(t) ? "font-style: italic;" : "";
					// Left emits nothing, Right maps to right, and any other value maps to center.
					string justification = GetJustification(t) == Justification.Left ? "" :
						GetJustification(t) == Justification.Right ? "text-align: right;" :
						"text-align: center;";
					css += $@"
{selector} {headingTag} {{
  font-family: '{fontFamily}';
  font-weight: {weight};
  {italics}
  {justification}
}}
";
				}
			}

			foreach (ParagraphType t in HeadingLinesTypeDict.Keys)
			{
				string headingTag = KezaUtilities.GetHtmlTagFromParagraphType(t);
				bool hasBottomLine = false;
				bool hasTopLine = false;
				// Maps the enum to top and bottom flags; None and any other value leave both
				// false, so no rule is written.
				switch (HeadingLinesTypeDict[t])
				{
					case HeadingLinesType.Bottom:
						hasBottomLine = true;
						break;
					case HeadingLinesType.Top:
						hasTopLine = true;
						break;
					case HeadingLinesType.Both:
						hasTopLine = true;
						hasBottomLine = true;
						break;
					default:
						break;
				}

				if (headingTag != "" && (hasBottomLine || hasTopLine))
				{
					string topLine = "";
					string bottomLine = "";
					if (hasTopLine)
					{
						// Heading lines use the text color at full opacity.
						topLine = "border-top: 1px solid " + colorF + ";";
					}

					if (hasBottomLine)
					{
						bottomLine = "border-bottom: 1px solid " + colorF + ";";
					}

					css += "\r\n" + selector + " " + headingTag + " {\r\n  " + topLine + "\r\n  " + bottomLine + "\r\n}\r\n";
				}
			}

			return css;
		}
	}
}
