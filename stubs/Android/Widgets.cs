// Stand-in for Android.Widget: text, buttons, switches, images, spinners, layouts, toasts and the video view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Java.Lang;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public enum LayoutRules
    {
        AlignParentRight = 11,
        AlignParentTop = 10,
        AlignParentBottom = 12,
        CenterInParent = 13
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class TextView : View
    {
        private ICharSequence text = new SpannableString(string.Empty);

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get { return text.ToString(); }
            set { TextFormatted = new SpannableString(value); }
        }

        public ICharSequence TextFormatted
        {
            get { return text; }
            set
            {
                text = value ?? new SpannableString(string.Empty);
                TextChanged?.Invoke(this, new TextChangedEventArgs(text.ToString()));
            }
        }

        public string Hint { get; set; }
        public GravityFlags Gravity { get; set; }
        public IMovementMethod MovementMethod { get; set; }
        internal int TextColor { get; private set; }
        internal float TextSize { get; private set; }
        internal Typeface Typeface { get; private set; }
        internal bool SingleLine { get; private set; }
        internal int LinkTextColor { get; private set; }
        internal int[] Heights { get; } = new int[3];

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            // The unit is ignored and the size kept as given, whereas Android converts the size to
            // pixels by the unit, such as sp or dp.
            TextSize = size;
        }

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            // The style argument is dropped, whereas Android applies it and fakes bold or italic
            // when the typeface lacks that style.
            Typeface = tf;
        }

        public void SetSingleLine(bool singleLine)
        {
            SingleLine = singleLine;
        }

        public void SetLinkTextColor(Color color)
        {
            LinkTextColor = color;
        }

        public void SetMinHeight(int minPixels)
        {
            Heights[0] = minPixels;
        }

        public void SetHeight(int pixels)
        {
            Heights[1] = pixels;
        }

        public void SetMaxHeight(int maxPixels)
        {
            Heights[2] = maxPixels;
        }

        // the clickable spans of the text, when links are made clickable
        internal IEnumerable<(string Text, ClickableSpan Span)> Links
        {
            get
            {
                if (!(MovementMethod is LinkMovementMethod) || !(text is SpannableString spannable))
                {
                    return Enumerable.Empty<(string, ClickableSpan)>();
                }
                return spannable.spans.Where(s => s.What is ClickableSpan)
                    .Select(s => (spannable.text.Substring(s.Start, s.End - s.Start), (ClickableSpan)s.What)).ToList();
            }
        }

        internal override string Describe()
        {
            string links = string.Concat(Links.Select(l => " [link: " + l.Text + "]"));
            return Text.Length > 0 ? Screen.Quote(Text) + links : base.Describe();
        }
    }

    public class EditText : TextView
    {
        private IInputFilter[] filters = new IInputFilter[0];

        public EditText(Context context) : base(context)
        {
        }

        public InputTypes InputType { get; set; } = InputTypes.ClassText;
        internal int Selection { get; private set; }

        public void SetSelection(int index)
        {
            Selection = index;
        }

        public void SetFilters(IInputFilter[] filters)
        {
            this.filters = filters;
        }

        // a key press: the filters decide whether the character gets in
        internal void TypeCharacter(char c)
        {
            // Only length filters take part here. On Android every filter passed to SetFilters
            // runs on typed text, so any other filter in the array has no effect in this stub.
            int max = filters.OfType<InputFilterLengthFilter>().Select(f => f.Max).DefaultIfEmpty(int.MaxValue).Min();
            if (Text.Length < max)
            {
                Text = Text + c;
                SetSelection(Text.Length);
            }
        }

        internal override string Describe()
        {
            return "edit " + Screen.Quote(Text) + (string.IsNullOrEmpty(Hint) ? string.Empty : " (hint: " + Hint + ")");
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        internal override string Describe()
        {
            return "button " + Screen.Quote(Text);
        }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }

        private bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        internal override string Describe()
        {
            return "switch " + Screen.Quote(Text) + (Checked ? " on" : " off");
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public sealed class ScaleType : Java.Lang.Object
        {
            private ScaleType()
            {
            }

            public static ScaleType FitCenter { get; } = new ScaleType();
            public static ScaleType CenterCrop { get; } = new ScaleType();
        }

        private ScaleType scaleType;
        private bool adjustViewBounds;

        public ImageView(Context context) : base(context)
        {
        }

        internal Drawable Drawable { get; private set; }
        internal Bitmap Bitmap { get; private set; }

        public void SetImageResource(int resId)
        {
            SetImageDrawable(Resources.LoadDrawable(resId));
        }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            Bitmap = (drawable as BitmapDrawable)?.Bitmap;
        }

        public void SetImageBitmap(Bitmap bitmap)
        {
            Drawable = null;
            Bitmap = bitmap;
        }

        public void SetScaleType(ScaleType scaleType)
        {
            this.scaleType = scaleType;
        }

        public void SetAdjustViewBounds(bool adjustViewBounds)
        {
            this.adjustViewBounds = adjustViewBounds;
        }

        internal override string Describe()
        {
            if (Bitmap != null && Bitmap.Source.Contains("://"))
            {
                return "image " + Bitmap.Source + " (" + Bitmap.Data.Length + " bytes)" + (IsClickable ? " (tap)" : string.Empty);
            }
            return IsClickable ? "image (tap)" : null;
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public bool Indeterminate { get; set; }
        public Drawable IndeterminateDrawable { get; } = new Drawable("progress");

        internal override string Describe()
        {
            return "(busy)";
        }
    }

    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }
    }

    public class RelativeLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            internal readonly List<LayoutRules> rules = new List<LayoutRules>();

            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public void AddRule(LayoutRules verb)
            {
                rules.Add(verb);
            }
        }

        public RelativeLayout(Context context) : base(context)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }
    }

    public abstract class ArrayAdapter : Java.Lang.Object
    {
        internal int DropDownViewResource { get; private set; }
        internal abstract int Count { get; }

        internal abstract string GetItemText(int position);

        public void SetDropDownViewResource(int resource)
        {
            DropDownViewResource = resource;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        private readonly IList<T> objects;

        /// <summary>
        /// The context and textViewResourceId are ignored. Android's ArrayAdapter inflates each
        /// item's view from that resource, while this stub keeps only the objects and uses their
        /// ToString text.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            this.objects = objects;
        }

        internal override int Count => objects.Count;

        internal override string GetItemText(int position)
        {
            return objects[position]?.ToString();
        }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        public AdapterView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        internal void OnItemSelected(int position)
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }
    }

    public class Spinner : AdapterView
    {
        private ArrayAdapter adapter;
        private int notifiedPosition = -1;

        public Spinner(Context context) : base(context)
        {
        }

        public ArrayAdapter Adapter
        {
            get { return adapter; }
            set
            {
                adapter = value;
                notifiedPosition = -1;
                SetSelection(adapter != null && adapter.Count > 0 ? 0 : -1);
            }
        }

        public int SelectedItemPosition { get; private set; } = -1;

        // the selection is reported on the next layout pass, as on Android
        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            ActivityThread.Post(() =>
            {
                if (SelectedItemPosition >= 0 && SelectedItemPosition != notifiedPosition)
                {
                    notifiedPosition = SelectedItemPosition;
                    OnItemSelected(SelectedItemPosition);
                }
            });
        }

        internal override string Describe()
        {
            if (adapter == null)
            {
                return "spinner (empty)";
            }
            var entries = Enumerable.Range(0, adapter.Count).Select(i => (i == SelectedItemPosition ? "(o) " : "( ) ") + i + ":" + adapter.GetItemText(i));
            return "spinner " + string.Join(" | ", entries);
        }
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string text;

        private Toast(Context context, string text)
        {
            this.text = text;
            var message = new TextView(context) { Id = Android.Resource.Id.Message, Text = text };
            var layout = new LinearLayout(context) { Background = new Drawable("toast_frame") };
            layout.AddView(message);
            View = layout;
        }

        public View View { get; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The duration is ignored here, whereas on Android it sets how long the toast stays on
            // screen.
            return new Toast(context, text);
        }

        public void Show()
        {
            ActivityThread.ShowToast(text);
        }
    }

    public class VideoView : View
    {
        private Android.Net.Uri uri;
        private string state = "stopped";
        private long received;

        public VideoView(Context context) : base(context)
        {
        }

        /// <summary>
        /// This is true as soon as Start runs. Android's VideoView reports playing only once its
        /// media player is prepared and actually playing.
        /// </summary>
        public bool IsPlaying => state == "playing";

        public void SetVideoURI(Android.Net.Uri uri)
        {
            this.uri = uri;
        }

        // plays the stream by reading it from the network to its end
        public void Start()
        {
            if (uri == null || IsPlaying)
            {
                return;
            }
            state = "playing";
            received = 0;
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    using (var stream = await client.GetStreamAsync(uri.ToString()))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while (state == "playing" && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            received += read;
                        }
                    }
                    state = state == "playing" ? "played to the end" : state;
                }
                catch (System.Exception ex)
                {
                    state = "can't play this video (" + ex.Message + ")";
                }
            });
        }

        public void StopPlayback()
        {
            // Only the state changes here, and the background read notices it when its current
            // ReadAsync returns. Android's StopPlayback releases the media player.
            state = "stopped";
        }

        internal override string Describe()
        {
            return "video " + uri + " " + state + ", " + received + " bytes received";
        }
    }
}
