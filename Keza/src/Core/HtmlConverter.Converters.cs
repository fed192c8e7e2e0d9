/*
 * Supplies custom ReverseMarkdown converters that turn individual HTML elements into this editor's
 * Markdown dialect. Each converter keeps the Converter it was built with and calls back into it
 * for inner HTML, so nested elements pass through whatever converters that instance has
 * registered. Strike, subscript and superscript, span styles, images and iframes each get their
 * own marker syntax, and span CSS becomes underline or strike markers plus a bracketed style
 * suffix. HtmlConverter registers these per tag name on one Converter before converting the whole
 * document.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using ReverseMarkdown;
using ReverseMarkdown.Converters;

namespace Keza.Core {
    /// <summary>
    /// Keep is used when the HTML element outputs exactly the same thing in Markdown. In this case,
    /// the ConverterBase does not wrap the result in comment tags.
    /// </summary>
    internal class KeepConverter : IConverter {
        private Converter Converter;

        public KeepConverter(Converter converter)
        {
            Converter = converter;
        }

        /// <summary>
        /// Rebuilds the tag from its name alone, dropping attributes, and converts only the inner
        /// HTML; e.g. &lt;u class="x"&gt;hi&lt;/u&gt; becomes &lt;u&gt;hi&lt;/u&gt;.
        /// </summary>
        public string Convert(HtmlNode node)
        {
            return "<" + node.Name + ">" + Converter.Convert(node.InnerHtml) + "</" + node.Name + ">";
        }
    }

    internal class IFrameConverter : IConverter {
        private Converter Converter;

        public IFrameConverter(Converter converter) {
            Converter = converter;
        }

        public string Convert(HtmlNode node) {
            // Without a src the iframe produces nothing; otherwise the decoded URL becomes a
            // labelled link, e.g. src="a&amp;b" gives [IFrame Content](a&b).
            if(node.Attributes["src"] != null) {
                string url = WebUtility.HtmlDecode(node.Attributes["src"].Value);
                return "[IFrame Content](" + url + ")";
            }
            return "";
        }
    }
    
    internal class PreformattedConverter : IConverter {
        private Converter Converter;

        public PreformattedConverter(Converter converter) {
            Converter = converter;
        }

        public string Convert(HtmlNode node) {
            // The outer HTML is converted so the pre element itself goes through this converter's
            // own handling; only leading and trailing newlines are trimmed, and spaces are kept.
            return Converter.Convert(node.OuterHtml).Trim(new char[] { '\n' });
        }
    }

    /// <summary>
    /// Strike is "-" in this dialect; "~" marks subscript.
    /// </summary>
    internal class StrikeConverter : IConverter {
        private Converter Converter;

        public StrikeConverter(Converter converter) {
            Converter = converter;
        }

        public string Convert(HtmlNode node) {
            // Wraps the converted inner content in dashes, so <s>old</s> becomes -old-.
            return "-" + Converter.Convert(node.InnerHtml) + "-";
        }
    }

    internal class SubscriptConverter : SubAndSuperscriptConverter {
        public SubscriptConverter(Converter converter) : base(converter, "~") { }
    }

    internal class SuperscriptConverter : SubAndSuperscriptConverter {
        public SuperscriptConverter(Converter converter) : base(converter, "^") { }
    }


    /// <summary>
    /// Marks each whitespace-separated run of text with the tag so no marker spans a space, e.g. a
    /// sub element holding "ab cd" gives "~ab ~cd".
    /// </summary>
    internal class SubAndSuperscriptConverter : IConverter {

        private Converter Converter;
        private string tag;
        public SubAndSuperscriptConverter(Converter converter, string tag) {
            Converter = converter;
            this.tag = tag;
        }

        public string Convert(HtmlNode node) {
            // InnerText drops any nested markup, so only the plain text is marked.
            var md = node.InnerText;
            var sb = new StringBuilder();

            // add tags at start and end of non-whitespace, without putting any whitespace between tags
            bool atRunStart = true;
            // True while the open run needs a closing tag; punctuation in the run sets it, and it
            // is cleared when the run is closed or a new run opens.
            bool suffix = false;
            foreach (var c in md) {
                // whitespace, so next character will be a new run
                if (WordBreaker.Instance.IsWhitespace(c)) {
                    atRunStart = true;

                    // close run if it's open
                    if (suffix) {
                        sb.Append(tag);
                        suffix = false;
                    }
                } else {
                    // open run, if it wasn't
                    if (atRunStart) {
                        sb.Append(tag);
                        atRunStart = false;
                        suffix = false;
                    }

                    if (WordBreaker.Instance.IsPunctuation(c)) {
                        suffix = true;
                    }
                }

                // Whitespace is appended after any closing tag, so tags never sit next to
                // whitespace inside the run they mark.
                sb.Append(c);
            }

            // check next sibling for punctuation to determine whether we need that suffix
            if (!suffix && node.NextSibling != null) {
                var val = node.NextSibling.InnerText;
                if (!String.IsNullOrEmpty(val) && 
                    WordBreaker.Instance.IsWordCharacter(val[0])
                    ) {
                    suffix = true;
                }
            }

            if (suffix) {
                sb.Append(tag);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Like SpanConverter, but it accepts entries with extra colon-separated parts and copies every
    /// non-decoration style into the suffix.
    /// </summary>
    internal class BrainNotesSpanConverter : IConverter {
        private Converter Converter;

        public BrainNotesSpanConverter(Converter converter)
        {
            Converter = converter;
        }

        public string Convert(HtmlNode node)
        {
            // ignore spaces inside span
            string content;
            // A span of nothing but spaces is kept verbatim instead of being converted; a null or
            // empty span is converted normally.
            if (HtmlConverter.IsAllSpaces(node.InnerHtml)) {
                content = node.InnerHtml;
            } else {
                content = Converter.Convert(node.InnerHtml);
            }

            if (!node.HasAttributes) 
            {
                return content;
            }
            var styleAttribute = node.Attributes["style"];
            if (styleAttribute == null) 
            {
                return content;
            }

            // Entries are lower-cased and split on semicolons. Example: "text-decoration:
            // underline; color: rgb(255,0,0)" yields _:{content:(style="color:#ff0000;"):_}:,
            // because each list adds to both ends in the same order.
            var styleValue = WebUtility.HtmlDecode(styleAttribute.Value);
            var preFormat = "";
            var postFormat = "";
            List<string> spanStyles = new List<string>();
            // Makes sure the :{ and }: pair is written once, however many style entries land in
            // the default branch.
            var wroteBracket = false;

            foreach (var styleEntry in styleValue.ToLower().Split(new [] {';'}, StringSplitOptions.RemoveEmptyEntries)) 
            {
                // Entries without a colon are skipped; with several colons only the first two
                // parts are used.
                if (!styleEntry.Contains(':'))
                {
                    continue;
                }
                var styleEntryParts = styleEntry.Split(new [] {':'}, StringSplitOptions.RemoveEmptyEntries);
                if (styleEntryParts.Length < 2)
                {
                    continue;
                }
                var entryKey = styleEntryParts[0].Trim();
                var entryValue = styleEntryParts[1].Trim();
                entryValue = entryValue.Replace("\"", ""); // Convert DOM-standard JSON output to attribute value
                if (entryValue.Contains("rgb(")) 
                {
                    // If the rgb() text cannot be parsed, ConvertRGBToHex returns this fallback,
                    // white for backgrounds and black otherwise, followed by a semicolon.
                    var defaultColor = entryKey == "background-color" ? "#FFFFFF" : "#000000";
                    entryValue = HtmlConverter.ConvertRGBToHex(entryValue, defaultColor);
                }
                switch(entryKey) {
                    case "text-decoration":
                       // Any other text-decoration value adds no marker and is not kept as a
                       // style.
                       if (entryValue == "underline")
                        {
                            preFormat += "_";
                            postFormat += "_";
                        }
                        else if (entryValue == "line-through")
                        {
                            preFormat += "-";
                            postFormat += "-";
                        }
                        break;
                    default:
                        if (!wroteBracket)
                        {
                            preFormat += ":{";
                            postFormat += "}:";
                            wroteBracket = true;
                        }
                        spanStyles.Add(entryKey + ":" + entryValue);
                        break;
                }
            }

            string style = "";
            if (spanStyles.Count > 0)
            {
                style = ":(style=\"" + String.Join(";", spanStyles) + "\"):";
            }
            return preFormat + content + style + postFormat;
            
        }
    }


    /// <summary>
    /// Turns span CSS into underline or strike markers and keeps only color and background-color in
    /// the style suffix. Any other key still opens the bracket, so font-weight: bold alone gives
    /// :{content}: with no style part.
    /// </summary>
    internal class SpanConverter : IConverter {
        private Converter Converter;

        public SpanConverter(Converter converter)
        {
            Converter = converter;
        }

        public string Convert(HtmlNode node)
        {
            // ignore spaces inside span
            string content;
            if(HtmlConverter.IsAllSpaces(node.InnerHtml))
            {
                content = node.InnerHtml;
            } else
            {
                content = Converter.Convert(node.InnerHtml);
            }

            if (!node.HasAttributes) 
            {
                return content;
            }
            var styleAttribute = node.Attributes["style"];
            if (styleAttribute == null) 
            {
                return content;
            }

            var styleValue = WebUtility.HtmlDecode(styleAttribute.Value);
            var preFormat = "";
            var postFormat = "";
            List<string> spanStyles = new List<string>();
            var wroteBracket = false;

            foreach (var styleEntry in styleValue.ToLower().Split(new [] {';'}, StringSplitOptions.RemoveEmptyEntries)) 
            {
                var styleEntryParts = styleEntry.Split(new [] {':'}, StringSplitOptions.RemoveEmptyEntries);
                // An entry whose value contains a colon, such as a URL, splits into more than two
                // parts and is skipped entirely.
                if (styleEntryParts.Length != 2) 
                {
                    continue;
                }
                var entryKey = styleEntryParts[0].Trim();
                var entryValue = styleEntryParts[1].Trim();
                entryValue = entryValue.Replace("\"", ""); // Convert DOM-standard JSON output to attribute value
                if (entryValue.Contains("rgb(")) 
                {
                    var defaultColor = entryKey == "background-color" ? "#FFFFFF" : "#000000";
                    entryValue = HtmlConverter.ConvertRGBToHex(entryValue, defaultColor);
                }
                switch(entryKey) {
                    case "text-decoration":
                        if (entryValue == "underline")
                        {
                            preFormat += "_";
                            postFormat += "_";
                        }
                        else if (entryValue == "line-through")
                        {
                            preFormat += "-";
                            postFormat += "-";
                        }
                        break;
                    default:
                        if (!wroteBracket)
                        {
                            preFormat += ":{";
                            postFormat += "}:";
                            wroteBracket = true;
                        }
                        if (entryKey == "color" || entryKey == "background-color")
                        {
                            spanStyles.Add(entryKey + ":" + entryValue);
                        }
                        break;
                }
            }

            string style = "";
            if (spanStyles.Count > 0)
            {
                style = ":(style=\"" + String.Join(";", spanStyles) + "\"):";
            }
            
            return preFormat + content + style + postFormat;
        }
    }

    internal class ImageConverter : IConverter {
        private Converter Converter;

        public ImageConverter(Converter converter)
        {
            Converter = converter;
        }

        /// <summary>
        /// The src attribute is preferred over data-src; if neither exists the image produces
        /// nothing.
        /// </summary>
        public string Convert(HtmlNode node)
        {
            var srcAttribute = node.Attributes["src"];
            if (srcAttribute == null) {
                srcAttribute = node.Attributes["data-src"];
            }
            if (srcAttribute == null) {
                return "";
            }

            var url = WebUtility.HtmlDecode(srcAttribute.Value);
            var classAttribute = node.Attributes["class"];
            if (classAttribute == null)
            {
                return "![](" + url + ")";
            }
            var markdownClass = WebUtility.HtmlDecode(classAttribute.Value);
            
            // The case-insensitive width- prefix must start the class value; e.g. class "width-45
            // wide" reads 45, while class "wide width-45" yields a plain image.
            if (!markdownClass.StartsWith("width-", StringComparison.OrdinalIgnoreCase))
            {
                return "![](" + url + ")";
            }

            // Reads up to two characters after "width-". Rounds to the
            // nearest 5, e.g. "width-47" gives 45 and "width-48" gives 50.
            if (Int32.TryParse(markdownClass.Substring(6, Math.Min(2, markdownClass.Length - 6)), out int newWidth)) {
                // Adding 0.5 before truncating rounds halves up: 47 / 5 = 9.4, plus 0.5 truncates
                // to 9, giving 45; 48 / 5 = 9.6 gives 10, then 50. Only two digits are read, so
                // "width-100" gives 10. "width-" or "width-7x" fails to parse and falls through to
                // a plain image.
                newWidth = (int)(newWidth / 5f + 0.5);
                newWidth *= 5; // Multiples of 5 only
                return $"![]({url}#$width={newWidth}p$)";
            }
            return "![](" + url + ")";
        }
    }
}
