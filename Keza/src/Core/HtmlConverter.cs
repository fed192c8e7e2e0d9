using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using ReverseMarkdown;
using ReverseMarkdown.Converters;

namespace Keza.Core {
    /// <summary>
    /// Converts HTML to Markdown. The majority of the logic is in ConvertToMarkdown(), and the top of the
    /// file includes some regular expressions for cleaning up the markdown.
    /// </summary>
    public static class HtmlConverter {
        /// <summary>
        /// Placeholders survive the Markdown conversion as plain text and are swapped back or
        /// stripped afterwards, so none may occur in real note content.
        /// </summary>
        private const string EnterPlaceholder = "@@!EnterPlaceholder!@@";
        private const string BrNewlinePlaceholder = "@@!BrNewlinePlaceholder!@@";
        private const string NewlineMarker = "@@!NewlineShouldBeHere!@@";
        private const string CheckboxCheckedMarker = "@@!CheckboxCheckedMarker!@@";
        private const string CheckboxUncheckedMarker = "@@!CheckboxUncheckedMarker!@@";
        private const string ExtraNewlineMarker = "@@!ExtraNewlineMarker!@@";

        // Some applications put a bunch of spaces after a <br> tag and then the newline. We
        // remove these spaces after the conversion to Markdown since the newly added <br> tags
        // stop a markdown newline from being generated.
        private const string BrTagsFollowedBySpacesRxString = @"[\t ]*<br>[\t ]+";
        /// <summary>
        /// Applied per line after conversion; a run of spaces after a br collapses to one space so
        /// the later br removal does not glue words together.
        /// </summary>
        private static readonly Regex BrTagsFollowedBySpacesRx = new Regex(BrTagsFollowedBySpacesRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Match all raw html encoded email addresses with brackets around them. We want even the
        // ones that aren't already converted to an <a> tag since we don't convert them with
        // Word-pasted documents. (It could also just be text and not a hyperlink.)
        //
        // Here are some valid email test cases:
        // <user@example.com>
        // < user@example.com>
        // <user@example.com >
        // <us-er@e-xample.org>
        // <a.b.c-d.e@f.m.x.k>
        // <a+b$c%d&e*f@example.com>
        //
        // More edge-case email info: https://en.wikipedia.org/wiki/Email_address#Examples
        private const string GtLtEmailAddressRxString = @"<\s*[\w!#$%&'*+\/=?^_`{|}~-]+(?:\.[\w!#$%&'*+\/=?^_`{|}~-]+)*@(?:[\w](?:[\w-]*[\w])?\.)+[\w](?:[\w-]*[\w])\s*>?";
        /// <summary>
        /// The closing bracket is optional; the replacement escapes the opening bracket and the
        /// closing one only when it is there.
        /// </summary>
        private static readonly Regex GtLtEmailAddressRx = new Regex(GtLtEmailAddressRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// Matches the marker with at most one newline on each side; RemoveExtraNewlines uses the
        /// match length to tell how many newlines were captured.
        /// </summary>
        private const string ExtraNewlinesRxString = @"(\n?\@\@!ExtraNewlineMarker!\@\@\n?)";
        private static readonly Regex ExtraNewlinesRx = new Regex(ExtraNewlinesRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // This regex matches links that are split my newlines that will be in the middle of the
        // brackets of the link.
        //
        // Without a newline: [lorem ipsum](http://example.com) - works as expected
        // With a newline 1: [lorem\nipsum](http://example.com) - detected as link split by newline, and is fixed by this regex
        // With a newline 2: Check out [lorem\nipsum](http://example.com) - detected as link split by newline, and is fixed by this regex
        // With a newline 3: [lorem\nipsum](http://example.com)Some text - detected as link split by newline, and is fixed by this regex
        // Inside a code block: ` [lorem\nipsum](http://example.com) ` - NOT detected as link split by newline (links do not work in code blocks, so do not touch it)
        private static readonly string LinkSplitWithNewlineRxString = @"(?<!!)\[(.*?)(\n)(.*?)\]\(([^\n\)]*?)\)";
        /// <summary>
        /// The lazy groups split at the first newline inside the brackets; a link text with two
        /// newlines keeps the second one.
        /// </summary>
        private static readonly Regex LinkSplitWithNewlineRx = new Regex(LinkSplitWithNewlineRxString, RegexOptions.Compiled);

        // The pasted table from Google Sheets sometimes has lines after the header line that look like this:
        //
        // | :-- | :--- |
        //
        // We remove them with this regex.
        private static readonly Regex TableHeaderSplitLinesRx = new Regex(TableHeaderSplitLinesRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Requires a leading newline, so a separator row on the very first line is left alone.
        /// </summary>
        private const string TableHeaderSplitLinesRxString = @"(\n(\| ?:?---*:? ?)+\|)";

        // Note that we make sure the link isn't an image by asserting that the character before the
        // link is not a "!". (Google images/not actual images.)
        private static readonly Regex YouTubeLinkRx = new Regex(YouTubeLinkRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 keeps the preceding character so it is not lost; group 6 is the video id with
        /// any trailing query text, which the replacement copies as is.
        /// </summary>
        private const string YouTubeLinkRxString = @"([^!]|^)\[([^\n[]*)]\((http:\/\/|https:\/\/)(youtu\.be\/|www\.youtube.com\/(watch\?v=|embed\/))(\S*)\)";
     
        private static readonly Regex BrRx = new Regex(BrRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string BrRxString = @"(<br\s*[ \/]?>)";

        private static readonly Regex BrNoNewlineRx = new Regex(BrNoNewlineRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The lookahead leaves a br already followed by a newline, or at the very end, untouched,
        /// so EnsureNewlineAfterBrTags never doubles newlines.
        /// </summary>
        private const string BrNoNewlineRxString = @"(<br\s*[ \/]?>)(?=[^\n])";

        private static readonly Regex PaddingLeftRx = new Regex(PaddingLeftRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the pixel count of an inline padding-left inside any quoted attribute of an
        /// opening tag on a single line.
        /// </summary>
        private const string PaddingLeftRxString = "<[^<>\\n]*=\\\"[^<>\\n\\\"]*padding-left: ?(\\d+)px;?[^<>\\n\\\"]*\">";

        /// <summary>
        /// Converts the HTML to Markdown. The majority of the logic is in this function, and the top of the
        /// file includes some regular expressions for cleaning up the markdown.
        /// </summary>
        public static string ConvertToMarkdown(string html, bool singleLineBreak, bool applyWelreLioNotesConversions)
        {
            // Sometimes the HTML sent here is so mysterious that the resutling text is written to
            // the file as having no html header but has a ton of data after a NUL appears in the
            // file.
            if (html.IndexOf((char)0) != -1)
            {
                // Everything from the first NUL character onward is dropped.
                html = html.Substring(0, html.IndexOf((char)0));
            }

            // Load the HTML and clean it up with HtmlAgility parser first. Certain HTMLs (especially
            // Word docs) that are pasted can cause problems when not run through the parser.
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Must run before the body is pulled out, because the Word marker lives in the head.
            bool isWordDocument = IsWordDocument(doc);
            // All three passes run so that changes reports any DOM edit; they must not
            // short-circuit, or the later edits would be skipped.
            bool changes = AddMarkersForCheckboxLineItems(doc);
            changes |= RemoveComments(doc);
            changes |= RemoveClassesOnParagraphs(doc);
            
            string body = GetBody(doc);
            if (body != null)
            {
                // The body's inner HTML already reflects the DOM edits, so no save is needed here.
                html = body;
            }
            else
            {
                if (changes)
                {
                    // Without a body the document is serialized again only when it was edited;
                    // otherwise the original string is kept.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        doc.Save(stream, Encoding.UTF8);
                        stream.Seek(0, SeekOrigin.Begin);
                        
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            html = reader.ReadToEnd();
                        }
                    }
                }
            }

            // Now that Word docs are generally PASTED in as HTML into the editor, we need to
            // sanitize it here too.
            html = EscapeGtLtAroundEmails(html);

            // HTML Break tags are usually ignored in Markdown, but we want to preserve all single
            // line break sequences in single line organizers. So we insert <br> with no preceeding
            // <p></p> to ensure that line breaks are properly preserved.
            if (singleLineBreak)
            {
                // Empty paragraphs become placeholders first, so the next replacement cannot merge
                // them into ordinary line breaks.
                html = html.Replace("<p>&nbsp;</p>\n", EnterPlaceholder);
                html = html.Replace("</p>\n<p>", "<br>\n");
            }

            // Normalizing every br form to "<br>" lets the later literal replacements and the
            // per-line search match a single spelling.
            html = MakeBrTagsConsistent(html);
            html = EnsureNewlineAfterBrTags(html);

            if (applyWelreLioNotesConversions)
            {
                html = ConvertPaddingLeftToBlockquote(html);  // Used a lot in WelreLio Notes
            }
            
            // By default in Markdown, a list must begin in a newline after the previous complete
            // thought on another line has ended. "- I am a line." then the start of a new line and
            // "- I am a list item." will create one list. If the list item is on same line, it does not
            // produce a list
            html = html.Replace("<br>\n<ul>", "\n<ul>");
            // A br before a list start would keep the list on the previous line, so only the
            // newline is kept.
            html = html.Replace("<br>\n<ol>", "\n<ol>");

            // HACK: Special marker for flatten newlines later.
            html = html.Replace("</ul>\n", "</ul>" + ExtraNewlineMarker + "\n");
            // List ends and tables get a marker so the blank lines around them can be collapsed
            // after conversion.
            html = html.Replace("</ol>\n", "</ol>" + ExtraNewlineMarker + "\n");
            html = html.Replace("<table>", ExtraNewlineMarker + "<table>");
            html = html.Replace("</table>", "</table>" + ExtraNewlineMarker);

            // Next, convert some of these HTML tags. Note that the remaining HTML tags are left
            // unchanged.
            Config config = new Config
            {
                UnknownTags = Config.UnknownTagsOption.Bypass,
                GithubFlavored = true,
                RemoveComments = true,
                SmartHrefHandling = true
            };

            Converter converter = new Converter(config);
            converter.Register("sub", new SubscriptConverter(converter));
            converter.Register("sup", new SuperscriptConverter(converter));
            converter.Register("s", new StrikeConverter(converter));
            converter.Register("del", new StrikeConverter(converter));
            converter.Register("strike", new StrikeConverter(converter));
            if (applyWelreLioNotesConversions)
            {
                converter.Register("span", new BrainNotesSpanConverter(converter));
            }
            else
            {
                converter.Register("span", new SpanConverter(converter));
            }
            converter.Register("img", new ImageConverter(converter));
            converter.Register("iframe", new IFrameConverter(converter));
            // Pre blocks use a separate converter without the custom span, image and sub/sup
            // handlers.
            converter.Register("pre", new PreformattedConverter(new Converter(config)));

            string md = converter.Convert(html);

            // If singleLineBreak, turn the special placeholders back into newlines, preserving the
            // empty lines that would otherwise be removed.
            if (singleLineBreak)
            {
                // A br directly before an empty-paragraph placeholder is dropped so the empty line
                // yields one newline, not two.
                md = md.Replace("<br>" + EnterPlaceholder, "");
                md = md.Replace(EnterPlaceholder, "\n");
            }

            // The ReverseMarkdown ImageConverter places an extra exclaimation before the element
            // for some reason, we remove it here.
            md = md.Replace(@"!\[\](", "![](");

            // Make some final updates to the data so that it's consistent.
            md = WebUtility.HtmlDecode(md); // Convert &nbsp; and other encoded values to their unicode counterparts.
            // Underscores mark underline here, so ReverseMarkdown's escaping would double them as
            // literal backslashes.
            md = md.Replace(@"\_", "_"); // Replace escaped underscores with underscores, so that it does not interfere with the markers for underline.
            md = md.Replace("\r\n", "\n");
            // The order matters: markers are removed before link, YouTube and table cleanup run on
            // the final newlines.
            md = RemoveExtraNewlines(md);
            md = RemoveNewlinesInTheMiddleOfLinks(md);
            md = InsertYouTubeImages(md);
            md = RemoveTableHeaderSplitLines(md);


            string[] lines = md.Split(new char[] { '\n' });
            StringBuilder sb = new StringBuilder();
            int lineNum = 0;
            foreach(string line in lines)
            {
                lineNum++;
                // Only a leading empty first line is skipped; empty lines later are kept.
                if (lineNum == 1 && line.Length == 0) {
                    continue;
                }
                string mod = line;

                if (mod == "* * *") {
                    mod = "---";
                }
                mod = RemoveBrTagsFollowedBySpaces(mod);  
                
                int brIndex = mod.IndexOf("<br>", StringComparison.OrdinalIgnoreCase);
                while (brIndex != -1)
                {
                    int beforeIndex = brIndex - 1;
                    int afterIndex = brIndex + 4;
                    bool beforeWhitespace = false;
                    bool afterWhitespace = false;
                    // Line start and end count as whitespace, so a br at either edge never adds a
                    // space.
                    if (beforeIndex < 0 || WordBreaker.Instance.IsWhitespace(mod[beforeIndex]))
                    {
                        beforeWhitespace = true;
                    }
                    if (afterIndex >= mod.Length || WordBreaker.Instance.IsWhitespace(mod[afterIndex]))
                    {
                        afterWhitespace = true;
                    }

                    bool addSpace = !beforeWhitespace && !afterWhitespace; // If none of the surrounding space was space already.
                    // "a<br>b" becomes "a b"; "a <br>b" becomes "a b" with no extra space. "<br>"
                    // is 4 characters long.
                    mod = mod.Substring(0, brIndex) + (addSpace ? " " : "") + mod.Substring(brIndex + 4);

                    brIndex = mod.IndexOf("<br>", StringComparison.OrdinalIgnoreCase);
                }

                // Find the indent level of this item
                int indentSpaces = 0;
                int spaceCount = 0;
                // Leading spaces become one tab per four; 6 spaces give a tab and 2 spaces.
                while (indentSpaces < mod.Length) {
                    if (mod[indentSpaces] != ' ') {
                        break;
                    }
                    spaceCount++;
                    if (spaceCount == 4) {
                        sb.Append('\t');
                        spaceCount = 0; // Add a tab for every 4 spaces.
                    }
                    indentSpaces++;
                }
                
                while (spaceCount > 0) {
                    sb.Append(' ');
                    spaceCount--; // Add spaces for the remainder of the spaces that didn't even out to 4 spaces.
                }

                // From here on, mod has no leading spaces; the indent has already been written to
                // sb.
                mod = mod.Substring(indentSpaces);

                if (mod.StartsWith("- ", StringComparison.OrdinalIgnoreCase))
                {
                    int indentLevel = 0;
                    int index = 0;

                    // standard list indent
                    for (int i = 2; ; i += 2) // Check, and add indents in groups of two spaces
                    {
                        // Nested "- - - x" forms count one tab for each extra "- " pair; a pair
                        // running to the end of the line is not counted.
                        if (index + i + 2 >= mod.Length)
                            break;
                        if (mod.Substring(index + i, 2) != "- ")
                            break;
                        indentLevel++;
                        sb.Append("\t");
                    }
                    // For "- - x", indentLevel is 1 and index is 4, which points at "x".
                    index += 2 + (indentLevel * 2); // add the original 2 plus indent space count times 2

                    // Check for a checked/unchecked list item. Add a + or - instead of * if there is a checkmark.
                    var next = mod.Substring(index);
                    // Checked items become "+ ", unchecked ones "- ", and plain items "* ".
                    if (next.StartsWith(CheckboxCheckedMarker))
                    {
                        index += CheckboxCheckedMarker.Length;
                        sb.Append("+ ");
                    }
                    else if (next.StartsWith(CheckboxUncheckedMarker))
                    {
                        index += CheckboxUncheckedMarker.Length;
                        sb.Append("- ");
                    }
                    else
                    {
                        sb.Append("* ");
                    }
                    mod = mod.Substring(index);
                }

                if (mod.StartsWith("&bull; ", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("* ");
                    // "&bull; " is 7 characters long.
                    mod = mod.Substring(7);
                }
                if (mod.StartsWith("· ", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("* ");
                    mod = mod.Substring(2);
                }

                sb.Append(mod);
                sb.Append("\n");
            }

            // Remove trailing newlines
            int trailingNewlines = 0;
            // Stops at index 1, so a lone newline at index 0 is never counted.
            for(int i = sb.Length - 1; i > 0; i--) {
                if (sb[i] != '\n') {
                    break;
                }
                trailingNewlines++;
            }

            if (trailingNewlines > 0) {
                sb.Remove(sb.Length - trailingNewlines, trailingNewlines);
            }

            string markdown = sb.ToString();
            markdown = markdown.Replace("\n\n\n---\n", "\n\n---\n");
            if (isWordDocument && KezaPreferences.RemoveDoubleNewlinesWhenPastingFromWord)
            {
                // Applied after trimming, so every blank line in a Word paste collapses, including
                // the ones around lists and tables.
                markdown = markdown.Replace("\n\n", "\n");   // Word docs generally have a newline between every line, do a final ratio check by removing all double newlines.
            }

            return markdown;
        }

        /// <summary>
        /// Returns a hex colour, or defaultColor when nothing matches; either way it ends in ";".
        /// Each channel is parsed from up to 3 digits with no range check.
        /// </summary>
        public static string ConvertRGBToHex(string value, string defaultColor)
        {
            // value: rgb(105,57,208)
            Regex re = new Regex(@"rgb\s?\(\s?(?<R>[0-9]{1,3})\s?,\s?(?<G>[0-9]{1,3})\s?,\s?(?<B>[0-9]{1,3})\s?\)");
            var match = re.Match(value.Trim());
            if (!match.Success)
            {
                return defaultColor + ";";
            }
            int r = Int32.Parse(match.Groups["R"].Value);
            int g = Int32.Parse(match.Groups["G"].Value);
            int b = Int32.Parse(match.Groups["B"].Value);

            // rgb(105,57,208) gives "#6939d0;".
            return "#" +
                   System.Convert.ToString(r, 16).PadLeft(2, '0') +
                   System.Convert.ToString(g, 16).PadLeft(2, '0') +
                   System.Convert.ToString(b, 16).PadLeft(2, '0') + ";";
        }

        /// <summary>
        /// Words are generally characters pasted out with a double newline, or fancy quote marks. But when all
        /// newlines are changed to double newlines, it causes weird bugs where "p.m." details are lost at the end
        /// of the note line from Facebook messenger. So we still allow detection but turn off this behavior.
        /// </summary>
        private static bool IsWordDocument(HtmlDocument doc)
        {
            HtmlNode headElement = doc.DocumentNode.SelectSingleNode("//head");
            // Matches only this exact meta tag text, with its quoting and attribute order.
            if (headElement != null && headElement.InnerHtml.Contains("<meta name=\"ProgId\" content=\"Word.Document\">"))
                return true;
            return false;
        }

        private static bool AddMarkersForCheckboxLineItems(HtmlDocument doc)
        {
            bool changed = false;
            // Only ul elements whose class attribute is exactly "checklist" are handled; every
            // nested li, even one in a sublist, gets a marker.
            foreach (var ul in doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).Where(e => e.Name == "ul" && e.GetAttributeValue("class", "") == "checklist"))
            {
                foreach (var li in ul.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).Where(e => e.Name == "li"))
                {
                    bool isChecked = li.GetAttributeValue("data-checked", "") == "true";
                    li.InnerHtml = (isChecked ? CheckboxCheckedMarker : CheckboxUncheckedMarker) + li.InnerHtml;
                    changed = true;
                }
            }
            return changed;
        }

        // h.remove() no longer works in HtmlAgilityPack, so we use a different function.
        private static bool RemoveComments(HtmlDocument doc)
        {
            // SelectNodes returns null, not an empty collection, when nothing matches.
            HtmlNodeCollection nodes = doc.DocumentNode.SelectNodes("//comment()");
            if (nodes != null)
            {
                foreach (HtmlNode comment in nodes)
                {
                    comment.ParentNode.RemoveChild(comment);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Some paragraph tags from Word documents have a class on them that won't properly escape since the style isn't preserved,
        /// so the class is removed. This is needed because previously we were escaping these classes, but now that class really
        /// isn't relevant to the style of the text which is all inline (and we ignore it anyway since we get a cleaner version with
        /// the style already added).
        /// </summary>
        private static bool RemoveClassesOnParagraphs(HtmlDocument doc)
        {
            bool changed = false;
            foreach(var n in doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).Where(e => e.Name == "p" && e.GetAttributeValue("class", null) != null))
            {
                n.Attributes.Remove("class");
                changed = true;
            }
            return changed;
        }

        private static string GetBody(HtmlDocument doc)
        {
            HtmlNode bodyElement = doc.DocumentNode.SelectSingleNode("//body");
            if (bodyElement != null)
                return bodyElement.InnerHtml;
            return null;
        }

        private static string RemoveBrTagsFollowedBySpaces(string md)
        {
            if (BrTagsFollowedBySpacesRx.IsMatch(md))
            {
                return BrTagsFollowedBySpacesRx.Replace(md, " ");
            }
            return md;
        }

        private static string EscapeGtLtAroundEmails(string html)
        {
            // Escape all <> around emails.
            return GtLtEmailAddressRx.Replace(html, match => "&lt;" + match.Value.Substring(1).TrimEnd('>') + (match.Value.EndsWith(">") ? "&gt;" : ""));
        }

        private static string RemoveExtraNewlines(string md)
        {
            // The match length minus the marker length is the number of newlines captured. Exactly
            // two, one on each side, leave a single newline; zero or one leave none.
            return ExtraNewlinesRx.Replace(md, match => match.Value.Length - ExtraNewlineMarker.Length != 2 ? "" : "\n");
        }

        private static string RemoveNewlinesInTheMiddleOfLinks(string md)
        {
            return LinkSplitWithNewlineRx.Replace(md, match => "[" + match.Groups[1].Value + " " + match.Groups[3].Value + "](" + match.Groups[4].Value + ")");
        }

        private static string RemoveTableHeaderSplitLines(string md)
        {
            return TableHeaderSplitLinesRx.Replace(md, "");
        }

        private static string InsertYouTubeImages(string md)
        {
            return YouTubeLinkRx.Replace(md, match =>
            {
                string title = match.Groups[2].Value;
                string vidId = match.Groups[6].Value;
                return match.Groups[1].Value + "[![" + title + "](https://img.youtube.com/vi/" + vidId + "/maxresdefault.jpg)](https://youtu.be/" + vidId + ")";
            });
        }

        private static string MakeBrTagsConsistent(string html)
        {
            return BrRx.Replace(html, "<br>");
        }

        private static string EnsureNewlineAfterBrTags(string html)
        {
            return BrNoNewlineRx.Replace(html, match => "<br>\n");
        }

        private static string ConvertPaddingLeftToBlockquote(string html)
        {
            return PaddingLeftRx.Replace(html, match =>
            {
                var result = new StringBuilder();
                if (Int32.TryParse(match.Groups[1].Value, out int px))
                {
                    // Every full 30px adds one "> "; 75px gives 2, and less than 30px gives none.
                    int lines = px / 30;
                    for (int i=0; i<lines; i++)
                    {
                        result.Append("> ");
                    }
                }
                // The quote markers are appended after the opening tag, so they land at the start
                // of its content.
                return match.Value + result.ToString();
            });
        }

        public static bool IsAllSpaces(string text)
        {
            // Null or empty input returns false, so callers convert it normally.
            if(String.IsNullOrEmpty(text))
            {
                return false;
            }
            for(int i=0; i<text.Length; i++)
            {
                if(text[i]!=' ')
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsHtmlImageOnly(string html) {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            HtmlNodeCollection children = doc.DocumentNode.ChildNodes;
            int imageChildren = 0;
            foreach(HtmlNode n in children) {
                string nodeName = n.Name.ToLower();
                if(nodeName == "meta") {
                    continue; // Skip ending meta tag -- number of these is quite variable
                } else if(nodeName == "img") {
                    imageChildren++;
                } else {
                    return false;
                }
            }
            // Exactly one img and nothing but meta tags around it; any text node, whitespace
            // included, makes the result false.
            return imageChildren==1;
        }
    }
}
