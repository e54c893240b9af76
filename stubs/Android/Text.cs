// Stand-in for Android.Text (spans, HTML, input types and filters) and Java.Lang.ICharSequence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Views;

namespace Java.Lang
{
    public interface ICharSequence
    {
        int Length();
    }
}

namespace Android.Text
{
    using Android.Text.Style;
    using Java.Lang;

    [Flags]
    public enum SpanTypes
    {
        ExclusiveExclusive = 33
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0
    }

    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        TextVariationPassword = 128
    }

    public interface ISpanned : ICharSequence
    {
    }

    public class SpannableString : Java.Lang.Object, ISpanned
    {
        internal sealed class Span
        {
            public object What;
            public int Start;
            public int End;
            public SpanTypes Flags;
        }

        internal readonly List<Span> spans = new List<Span>();
        internal readonly string text;

        public SpannableString(string text)
        {
            this.text = text ?? string.Empty;
        }

        internal SpannableString(ICharSequence source) : this(source?.ToString())
        {
            if (source is SpannableString spannable)
            {
                spans.AddRange(spannable.spans.Select(s => new Span { What = s.What, Start = s.Start, End = s.End, Flags = s.Flags }));
            }
        }

        public int Length()
        {
            return text.Length;
        }

        /// <summary>
        /// Android's SpannableString throws IndexOutOfBoundsException for a range outside the text
        /// or with start after end. This stub stores any range unchecked. As on Android, setting an
        /// object that is already attached replaces its old range.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            RemoveSpan(what);
            spans.Add(new Span { What = what, Start = start, End = end, Flags = flags });
        }

        public void RemoveSpan(Java.Lang.Object what)
        {
            spans.RemoveAll(s => s.What == what);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class SpannableStringBuilder : SpannableString
    {
        public SpannableStringBuilder(ICharSequence text) : base(text)
        {
        }

        public Java.Lang.Object[] GetSpans(int start, int end, Class kind)
        {
            // Only spans that strictly overlap the range are returned. For an empty range such as
            // 5..5, a span 2..5 is left out, whereas Android also returns spans that touch an
            // empty range.
            return spans.Where(s => kind.Type.IsInstanceOfType(s.What) && s.Start < end && s.End > start).Select(s => (Java.Lang.Object)s.What).ToArray();
        }

        public int GetSpanStart(Java.Lang.Object what)
        {
            return spans.FirstOrDefault(s => s.What == what)?.Start ?? -1;
        }

        public int GetSpanEnd(Java.Lang.Object what)
        {
            return spans.FirstOrDefault(s => s.What == what)?.End ?? -1;
        }

        public SpanTypes GetSpanFlags(Java.Lang.Object what)
        {
            return spans.FirstOrDefault(s => s.What == what)?.Flags ?? 0;
        }
    }

    public static class Html
    {
        private static readonly Regex Token = new Regex("<(/?)([a-zA-Z0-9]+)([^>]*)>|[^<]+|<", RegexOptions.Compiled);
        private static readonly Regex Href = new Regex("href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static ISpanned FromHtml(string source)
        {
            return FromHtml(source, FromHtmlOptions.ModeLegacy);
        }

        /// <summary>
        /// Only links become spans here. Android's Html.fromHtml also adds style spans for tags
        /// such as b and i, which this stub drops, and keeps a closing paragraph's trailing
        /// newlines, which this stub trims.
        /// </summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            var text = new StringBuilder();
            var links = new List<(string Url, int Start, int End)>();
            var openLinks = new Stack<(string Url, int Start)>();
            foreach (Match token in Token.Matches(source ?? string.Empty))
            {
                if (!token.Groups[2].Success)
                {
                    string part = Regex.Replace(WebUtility.HtmlDecode(token.Value), "\\s+", " ");
                    if (text.Length == 0 || text[text.Length - 1] == '\n')
                    {
                        part = part.TrimStart();
                    }
                    text.Append(part);
                    continue;
                }
                bool closing = token.Groups[1].Value == "/";
                switch (token.Groups[2].Value.ToLowerInvariant())
                {
                    case "br":
                        text.Append('\n');
                        break;
                    case "p":
                    case "div":
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "ul":
                    case "ol":
                        if (text.Length > 0 && !text.ToString().EndsWith("\n\n", StringComparison.Ordinal))
                        {
                            text.Append(text[text.Length - 1] == '\n' ? "\n" : "\n\n");
                        }
                        break;
                    case "li":
                        if (!closing)
                        {
                            text.Append(text.Length > 0 && text[text.Length - 1] != '\n' ? "\n• " : "• ");
                        }
                        break;
                    case "a":
                        if (!closing)
                        {
                            Match href = Href.Match(token.Groups[3].Value);
                            openLinks.Push((href.Success ? WebUtility.HtmlDecode(href.Groups[1].Value) : null, text.Length));
                        }
                        else if (openLinks.Count > 0)
                        {
                            var link = openLinks.Pop();
                            if (link.Url != null)
                            {
                                links.Add((link.Url, link.Start, text.Length));
                            }
                        }
                        break;
                }
            }
            string plain = text.ToString().TrimEnd();
            var result = new SpannableString(plain);
            foreach (var link in links)
            {
                result.SetSpan(new URLSpan(link.Url), link.Start, System.Math.Min(link.End, plain.Length), SpanTypes.ExclusiveExclusive);
            }
            return result;
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        internal TextChangedEventArgs(string text)
        {
            Text = text;
        }

        internal string Text { get; }
    }

    public interface IInputFilter
    {
    }

    /// <summary>
    /// Android's LengthFilter cuts typed text to the limit in its filter method. This stub has no
    /// such method and only records Max.
    /// </summary>
    public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
    {
        public InputFilterLengthFilter(int max)
        {
            Max = max;
        }

        internal int Max { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod
    {
    }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Color color)
        {
            ForegroundColor = color;
        }

        public int ForegroundColor { get; }
    }

    public class URLSpan : Java.Lang.Object
    {
        public URLSpan(string url)
        {
            URL = url;
        }

        public string URL { get; }
    }

    public abstract class ClickableSpan : Java.Lang.Object
    {
        public abstract void OnClick(View widget);
    }
}
