using System;
using System.Collections.Generic;
using System.Globalization;
using Keza.View;
using SkiaSharp;

namespace Keza.Model
{
    /// <summary>
    /// Builds a flat list of styled spans for one paragraph from its format flags and applies their
    /// styles to text runs. Span offsets are relative to the paragraph text, after the prefix
    /// length is subtracted.
    /// </summary>
    public class ParagraphSpanInfo
    {
        List<SpanInfo> spanInfos = new List<SpanInfo>();

        public ParagraphSpanInfo(List<ToggleFormatFlag> toggleFormatFlags, int prefixTextLength, int textLength)
        {
            int depth = 0;
            // Span 0 covers the whole paragraph at depth 0, so an Attributes flag outside any
            // nested span still lands on this span.
            SpanInfo spanInfo = new SpanInfo(0, textLength, 0);
            spanInfos.Add(spanInfo);
            var spanInfoStack = new Stack<SpanInfo>();

            foreach (var toggleFormatFlag in toggleFormatFlags)
            {
                // A span start is taken from a SpanStartTag whose isTurningOn is false, and a span
                // end from a SpanEndTag whose isTurningOn is true. Changing either test unpairs
                // the starts and ends.
                if (toggleFormatFlag.flag == ToggleFormatFlagType.SpanStartTag && !toggleFormatFlag.isTurningOn)
                {
                    depth++;
                    // The end stays -1 until the matching end tag is seen. A span that is never
                    // closed keeps End = -1, so no offset falls inside it and its styles never
                    // apply.
                    spanInfo = new SpanInfo(toggleFormatFlag.position - prefixTextLength, -1, depth);
                    spanInfos.Add(spanInfo);
                    spanInfoStack.Push(spanInfo);
                }
                else if (toggleFormatFlag.flag == ToggleFormatFlagType.SpanEndTag && toggleFormatFlag.isTurningOn)
                {
                    depth--;
                    // An end tag with no open span makes Pop throw InvalidOperationException, so
                    // end tags must not outnumber start tags.
                    spanInfo = spanInfoStack.Pop();
                    spanInfo.End = toggleFormatFlag.position - prefixTextLength;
                }
            }

            // Process all the Attributes flags and put the attributes text into
            // the innermost span infos to which they apply.
            foreach (var toggleFormatFlag in toggleFormatFlags)
            {
                // This second pass runs only after every span has its End, so the containment test
                // below sees closed ranges.
                if (toggleFormatFlag.flag == ToggleFormatFlagType.Attributes && toggleFormatFlag.isTurningOn)
                {
                    // For the specified position, find the innermost span
                    // and set the attributed on it.

                    for (int i = spanInfos.Count - 1; i >= 0; i--)
                    {
                        // Scanning backwards finds a span added later first, and later spans are
                        // the nested ones, so the innermost containing span wins. Example: spans
                        // [0,20) and [5,10) with a flag at 7 give the attributes to [5,10).
                        spanInfo = spanInfos[i];
                        // Start is inclusive and End is exclusive, so a flag at offset 10 does not
                        // belong to a span ending at 10.
                        if (spanInfo.Start <= toggleFormatFlag.position - prefixTextLength &&
                            spanInfo.End > toggleFormatFlag.position - prefixTextLength)
                        {
                            // This is a containing span. 
                            MarkdownParseUtilities.ApplyResourceTextToStyleInfo(spanInfo.StyleInfo, toggleFormatFlag.resourceText);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Start and End are paragraph offsets. Depth is recorded when the span is built but is not
        /// read in this file.
        /// </summary>
        private class SpanInfo
        {
            public int Start, End, Depth;
            public StyleInfo StyleInfo;

            public SpanInfo(int start, int end, int depth)
            {
                this.Start = start;
                this.End = end;
                this.Depth = depth;
                this.StyleInfo = new StyleInfo();

            }
        }

        /// <summary>
        /// Every span that contains the sequence's start offset is applied in list order, outer
        /// before inner, so inner span styles overwrite outer ones. Containment is tested only at
        /// the start offset.
        /// </summary>
        internal void Apply(TextSequence sequence)
        {
            // Don't touch the heading markers. 
            if (sequence.IsHeadingMarker || sequence.PrevSequence != null && sequence.PrevSequence.IsHeadingMarker && sequence.Text == " ")
                return;


            foreach (var spanInfo in spanInfos)
            {
                if (spanInfo.Start <= sequence.Position.Offset && spanInfo.End > sequence.Position.Offset)
                {
                    var styleInfo = spanInfo.StyleInfo;
                    // SKColor.Empty stands for no colour set, so the sequence keeps its existing
                    // colour.
                    if (styleInfo.color != SKColor.Empty)
                    {
                        // Don't apply the color if it's a system sequence. 
                        if (sequence.IsSystem)
                        {
                            // For system sequences the sequence's own alpha is kept and only the
                            // RGB comes from the span.
                            sequence.TextColor = styleInfo.color.WithAlpha(sequence.TextColor.Alpha);
                        }
                        else
                        {
                            sequence.TextColor = styleInfo.color;
                        }
                    }

                    if (styleInfo.backgroundColor != SKColor.Empty)
                    {
                        sequence.BackgroundColor = styleInfo.backgroundColor;
                    }

                    if (!sequence.IsSystem)
                    {
                        // These styles should not structurally change the non-system sequence because this would mean
                        // that when saving content the system sequences would not be saved.
                        if (styleInfo.fontFamily != null)
                        {
                            // A leading dot marks a built-in font. The dot is removed and
                            // UseSampleFont is set.
                            if (styleInfo.fontFamily.StartsWith("."))
                            {
                                // This is one of our inbuilt fonts. 
                                sequence.FontFamily = styleInfo.fontFamily.Substring(1);
                                sequence.UseSampleFont = true;
                            }
                            else
                            {
                                sequence.FontFamily = styleInfo.fontFamily;
                            }
                        }

                        if (styleInfo.fontSize != null)
                        {
                            float em;
                            // An "em" size multiplies the current TextSize, so nested spans
                            // compound: 2em inside 1.5em gives 3 times the base size. Unparsable
                            // values are ignored. The number is read with a '.' decimal point,
                            // whatever the current culture.
                            if (styleInfo.fontSize.EndsWith("em") && Single.TryParse(styleInfo.fontSize.Substring(0, styleInfo.fontSize.Length - 2),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out em))
                            {
                                sequence.TextSize *= em;
                                sequence.EmSize = em;
                            }
                            float percentage;
                            // A percentage is turned into a factor, so "150%" multiplies by 1.5.
                            // EmSize records only this span's factor, not the running product.
                            if (styleInfo.fontSize.EndsWith("%") && Single.TryParse(styleInfo.fontSize.Substring(0, styleInfo.fontSize.Length - 1),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out percentage))
                            {
                                sequence.TextSize *= percentage / 100.0f;
                                sequence.EmSize = percentage / 100.0f;
                            }
                        }

                    }
                }
            }
        }


    }
}
