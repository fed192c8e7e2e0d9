using System;
using System.Collections.Generic;
using System.Linq;
using Keza.Model;

namespace Keza.View
{
	/// <summary>
	/// One wrapped row of one group (a table cell is a group) of a logical line: its sequences and
	/// margins. The baseline sits GetBaselineOffset above the row bottom less PaddingBottom.
	/// </summary>
	public class TextLine : IDisposable
	{
		private readonly List<TextSequence> sequences = new List<TextSequence>();

		public TextLine(ParagraphType paragraphType, int blockquoteLevel, Justification justification, int availableWidth, int groupNumber)
		{
			this.ParagraphType = paragraphType;
			this.BlockquoteLevel = blockquoteLevel;
			this.Justification = justification;
			this.ContainingWidth = availableWidth;
			this.GroupNumber = groupNumber;
		}

		public ParagraphType ParagraphType { get; }
		public int BlockquoteLevel { get; }
		public Justification Justification { get; }
		public int GroupNumber { get; }
		public float LeftMargin { get; set; }
		public float RightMargin { get; set; }
		/// <summary>
		/// Width of the leading markup that hangs left of LeftMargin + HangingAmount.
		/// </summary>
		public float HangingAmount { get; set; }
		public int? ContainingHeight { get; set; }
		public float ContainingWidth { get; }
		public float LineWidthExcludingMarginsAndHanging => this.ContainingWidth - this.LeftMargin - this.HangingAmount - this.RightMargin;

		/// <summary>
		/// Heading padding below the last row of a heading; other rows have none.
		/// </summary>
		public float PaddingBottom => this.IsHeading && this.sequences.Count > 0 && this.sequences[this.sequences.Count - 1].IsLastInLogicalLine ? KezaViewConstants.HeadingPaddingBottom * this.RowHeight : 0;

		public TextPosition StartPosition => this.sequences[0].Position;
		public TextPosition EndPosition => this.sequences[this.sequences.Count - 1].PositionEnd;
		public int SequenceCount => this.sequences.Count;

		public bool IsWhiteSpaceOrEmpty
		{
			get
			{
				foreach (TextSequence sequence in this.sequences)
				{
					if (!WordBreaker.Instance.IsWhitespace(sequence.Text))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Stays false while a word at the cursor was skipped, so the row is checked again later.
		/// </summary>
		public bool IsSpellchecked { get; private set; }

		private bool IsHeading => MarkdownParseUtilities.GetHeadingLevel(this.ParagraphType) > 0;

		private float MaxTextSize
		{
			get
			{
				float size = 0;
				foreach (TextSequence sequence in this.sequences)
				{
					size = Math.Max(size, sequence.TextSize);
				}
				return size;
			}
		}

		/// <summary>
		/// Height of the text part of the row: the tallest text size times the line spacing.
		/// </summary>
		private float RowHeight => this.MaxTextSize * this.LineSpacing;

		private float LineSpacing => this.sequences.Count == 0 ? 1 : this.sequences[0].LineSpacing;

		public void AddSequence(TextSequence sequence)
		{
			this.sequences.Add(sequence);
		}

		public IEnumerable<TextSequence> GetTextSequences()
		{
			return this.sequences;
		}

		/// <summary>
		/// The text row, raised where an image (standing on the baseline) is taller, plus the
		/// heading paddings above the first and below the last row of a heading.
		/// </summary>
		public float GetHeight(Document document, bool waitForImagesToLoad = false)
		{
			float rowHeight = this.RowHeight;
			float belowBaseline = -this.GetBaselineOffset(this.LineSpacing);
			float aboveBaseline = rowHeight - belowBaseline;
			foreach (TextSequence sequence in this.sequences)
			{
				if (sequence.IsImage)
				{
					// An image that isn't loaded yet starts loading; once loaded, the document
					// refreshes this line's height. Waiting covers a load that was already started.
					KezaImage image = sequence.Image;
					if (!image.IsLoaded)
					{
						document.TrackUnloadedImage(image, sequence.Position);
						if (image.NeedsToBeLoaded)
						{
							_ = image.LoadAsync(() => document.ImageLoaded(image));
						}
						if (waitForImagesToLoad)
						{
							image.LoadTask.Wait();
						}
					}
					aboveBaseline = Math.Max(aboveBaseline, sequence.Image.GetHeightToFitInside(this.LineWidthExcludingMarginsAndHanging, this.ContainingHeight));
				}
			}
			float paddingTop = this.IsHeading && this.sequences.Count > 0 && this.sequences[0].PrevSequence == null ? KezaViewConstants.HeadingPaddingTop * rowHeight : 0;
			return paddingTop + aboveBaseline + belowBaseline + this.PaddingBottom;
		}

		/// <summary>
		/// Negative: the space left below the baseline. It centres the cursor box (one text size
		/// above the baseline, a quarter below) in the row.
		/// </summary>
		public float GetBaselineOffset(float lineSpacing)
		{
			return -this.MaxTextSize * (lineSpacing - 0.75f) / 2;
		}

		public void ChangeLogicalLineNumber(int newLogicalLineNumber)
		{
			foreach (TextSequence sequence in this.sequences)
			{
				sequence.Position = new TextPosition(newLogicalLineNumber, sequence.Position.Offset);
			}
		}

		/// <summary>
		/// Marks the misspelled words of the row's plain text, leaving out the word the cursor is
		/// in or at the end of. Returns true if any marking changed.
		/// </summary>
		public bool Spellcheck(SpellChecker spellChecker, CursorInfo cursorInfo)
		{
			bool changed = false;
			bool skippedWordAtCursor = false;
			WordBreaker wordBreaker = WordBreaker.Instance;
			foreach (TextSequence sequence in this.sequences)
			{
				List<int> offsets = null;
				string text = sequence.Text;
				if (!sequence.IsSystem && !sequence.IsImage && !sequence.IsFixedWidth)
				{
					for (int i = 0; i < text.Length; i++)
					{
						if (wordBreaker.IsBreakingOrPunctuation(text[i]))
						{
							continue;
						}
						int end = i;
						while (end < text.Length && (!wordBreaker.IsBreakingOrPunctuation(text[end]) || wordBreaker.IsJoining(text[end]) && end + 1 < text.Length && !wordBreaker.IsBreakingOrPunctuation(text[end + 1])))
						{
							end++;
						}
						TextPosition cursor = cursorInfo.Left;
						if (cursor.LogicalLineNumber == sequence.Position.LogicalLineNumber && cursor.Offset >= sequence.Position.Offset + i && cursor.Offset <= sequence.Position.Offset + end)
						{
							skippedWordAtCursor = true;
						}
						else if (!spellChecker.IsSpelledCorrectly(text.Substring(i, end - i)))
						{
							offsets = offsets ?? new List<int>();
							offsets.Add(i);
							offsets.Add(end);
						}
						i = end;
					}
				}
				List<int> old = sequence.MisspellingToggleOffsets;
				if (old == null ? offsets != null : offsets == null || !old.SequenceEqual(offsets))
				{
					changed = true;
				}
				sequence.MisspellingToggleOffsets = offsets;
			}
			this.IsSpellchecked = !skippedWordAtCursor;
			return changed;
		}

		public void Dispose()
		{
			foreach (TextSequence sequence in this.sequences)
			{
				sequence.Dispose();
			}
		}
	}
}
