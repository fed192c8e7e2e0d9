using System;
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
	/// <summary>
	/// One run of text on a wrapped row, with a single format. Sequences of one logical line are
	/// chained through PrevSequence and NextSequence.
	/// </summary>
	public class TextSequence : IDisposable
	{
		public enum TextStyle { Normal, Italic }
		public enum TextLineDecoration { None, Underline, Strike, UnderlineAndStrike }

		/// <summary>
		/// The inline format flags on over this run, as a bit mask.
		/// </summary>
		private readonly ToggleFormatFlagType flags;

		public TextSequence(string text, FormatStatus status, ParagraphType paragraphType, TextPosition position, string linkText, string resourceText, int zoomLevel, TextSequence prevSequence, int textLineIndex, KezaColors kezaColors, ViewTypefaceInfo viewTypefaceInfo, Document document, float lineSpacing)
			: this(text, position, viewTypefaceInfo.GetFontSize(paragraphType, zoomLevel), viewTypefaceInfo.GetFontWeight(paragraphType),
				viewTypefaceInfo.GetFontItalic(paragraphType) ? TextStyle.Italic : TextStyle.Normal, viewTypefaceInfo.GetFontFamily(paragraphType),
				paragraphType == ParagraphType.Code, kezaColors.NormalText, kezaColors.TextBackground, kezaColors.TextBackgroundOutline, prevSequence, textLineIndex, lineSpacing)
		{
			foreach (ToggleFormatFlagType flagType in Enum.GetValues(typeof(ToggleFormatFlagType)))
			{
				if (status.IsOn(flagType))
				{
					flags |= flagType;
				}
			}
			if (paragraphType == ParagraphType.Code)
			{
				flags |= ToggleFormatFlagType.Code;
			}
			this.IsHeading = MarkdownParseUtilities.GetHeadingLevel(paragraphType) > 0;

			if (Has(ToggleFormatFlagType.Bold))
			{
				// Heading weight 800 plus the delta would pass the heaviest weight, 1000.
				this.Weight = Math.Min(this.BaseWeight + KezaViewConstants.BoldWeightDelta, 1000);
			}
			if (Has(ToggleFormatFlagType.Italic))
			{
				this.Style = TextStyle.Italic;
			}
			bool underline = Has(ToggleFormatFlagType.Underline);
			bool strike = Has(ToggleFormatFlagType.Strike);
			this.LineDecoration = underline && strike ? TextLineDecoration.UnderlineAndStrike : underline ? TextLineDecoration.Underline : strike ? TextLineDecoration.Strike : TextLineDecoration.None;

			if (this.IsSubscript || this.IsSuperscript)
			{
				this.TextSize *= KezaViewConstants.SubSuperscriptHeightModifier;
			}
			if (this.IsSystem)
			{
				this.TextSize *= KezaViewConstants.SystemHeightModifier;
			}

			// A click opens the address, the ( ) text; the [ ] text only stands in without one.
			this.LinkText = resourceText ?? linkText;
			this.ResourceText = resourceText;
			if (this.IsImage)
			{
				// Counts one use of the image; Dispose gives it back.
				this.Image = KezaImageManager.Instance.GetImageForAddress(resourceText ?? "", document.PathToParentFolder);
			}

			if (this.IsSystem)
			{
				// Markup inside a link is drawn in the faded link colour.
				this.TextColor = this.IsLink || this.IsBrainLink ? kezaColors.LinkText : kezaColors.SystemText;
			}
			else if (this.IsEmoji)
			{
				this.TextColor = kezaColors.EmojiText;
			}
			else if (this.IsLinkText)
			{
				this.TextColor = kezaColors.LinkTextText;
			}
			else if (this.IsFixedWidth)
			{
				this.TextColor = kezaColors.CodeText;
				// Code paragraphs get their background from the background areas; inline code is
				// outlined here.
				if (paragraphType != ParagraphType.Code)
				{
					this.BackgroundColor = kezaColors.CodeTextBackground;
					this.BackgroundOutlineColor = kezaColors.CodeTextBackgroundOutline;
					this.SidePadding = this.TextSize * KezaViewConstants.CapHeightFactor * KezaViewConstants.OutlinedTextLeftRightPadding;
				}
			}
			else if (this.IsHeading)
			{
				this.TextColor = kezaColors.HeadingText;
			}
		}

		public TextSequence(string text, TextPosition position, float textSize, int weight, TextStyle style, string fontFamily, bool isFixedWidth, SKColor textColor, SKColor backgroundColor, SKColor backgroundOutlineColor, TextSequence prevSequence, int textLineIndex, float lineSpacing)
		{
			this.Text = text;
			this.Position = position;
			this.TextSize = textSize;
			this.EmSize = 1;
			this.Weight = this.BaseWeight = weight;
			this.Style = style;
			this.FontFamily = fontFamily;
			if (isFixedWidth)
			{
				flags = ToggleFormatFlagType.Code;
			}
			this.TextColor = textColor;
			this.BackgroundColor = backgroundColor;
			this.BackgroundOutlineColor = backgroundOutlineColor;
			this.LineSpacing = lineSpacing;
			this.PrevSequence = prevSequence;
			if (prevSequence != null)
			{
				prevSequence.NextSequence = this;
			}
		}

		public string Text { get; set; }
		public TextPosition Position { get; set; }
		public TextPosition PositionEnd => TextPosition.FromPosition(this.Position, this.Text.Length);
		public TextSequence PrevSequence { get; }
		public TextSequence NextSequence { get; private set; }
		public bool IsLastInLogicalLine { get; set; }
		public float TextSize { get; set; }
		public float EmSize { get; set; }
		public string FontFamily { get; set; }
		public bool UseSampleFont { get; set; }
		public int Weight { get; }
		public int BaseWeight { get; }
		public TextStyle Style { get; }
		public TextLineDecoration LineDecoration { get; }
		public SKColor TextColor { get; set; }
		public SKColor BackgroundColor { get; set; }
		public SKColor BackgroundOutlineColor { get; }
		public float SidePadding { get; }
		public string LinkText { get; }
		public string ResourceText { get; }
		public KezaImage Image { get; }

		/// <summary>
		/// Row height is TextSize times this.
		/// </summary>
		internal float LineSpacing { get; }

		/// <summary>
		/// Built when asked, since span styles change size and family after construction.
		/// </summary>
		public string KeyForWidthCache => $"{this.Text}|{this.TextSize}|{this.FontFamily}|{this.UseSampleFont}|{this.Weight}|{this.BaseWeight}|{this.Style}|{(int)flags}|{this.SidePadding}";

		/// <summary>
		/// Start/end pairs of misspelled words inside Text; null when there are none.
		/// </summary>
		public List<int> MisspellingToggleOffsets { get; internal set; }

		private bool Has(ToggleFormatFlagType flagType) => (flags & flagType) != 0;

		public bool IsSystem => Has(ToggleFormatFlagType.System);
		public bool IsSymbols => Has(ToggleFormatFlagType.Symbols);
		public bool IsImage => Has(ToggleFormatFlagType.Image);
		public bool IsLink => Has(ToggleFormatFlagType.Link);
		public bool IsLinkText => Has(ToggleFormatFlagType.LinkText);
		public bool IsBrainLink => Has(ToggleFormatFlagType.BrainLink);
		public bool IsAttributes => Has(ToggleFormatFlagType.Attributes);
		public bool IsEmoji => Has(ToggleFormatFlagType.Emoji);
		public bool IsExtendedCharacters => Has(ToggleFormatFlagType.ExtendedCharacters);
		public bool IsTabs => Has(ToggleFormatFlagType.Tabs);
		public bool IsFixedWidth => Has(ToggleFormatFlagType.Code);
		/// <summary>
		/// Any sequence of a heading paragraph, so its bounds take in the heading rules.
		/// </summary>
		public bool IsHeading { get; }
		/// <summary>
		/// The # run at the start of a heading, which the parser flags as Heading.
		/// </summary>
		public bool IsHeadingMarker => Has(ToggleFormatFlagType.Heading);
		public bool IsHorizonalRule => Has(ToggleFormatFlagType.HorizonalRule);
		public bool IsSubscript => Has(ToggleFormatFlagType.Subscript);
		public bool IsSuperscript => Has(ToggleFormatFlagType.Superscript);

		public void Dispose()
		{
			if (this.Image != null && !isDisposed)
			{
				this.Image.Release();
			}
			isDisposed = true;
		}

		private bool isDisposed;
	}
}
