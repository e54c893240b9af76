/*
 * Common base for the app's fragments. It holds layout constants: paddings and button heights are
 * converted from dp to pixels with Platform.ConvertDpToPixel, while font sizes stay as plain
 * numbers that callers pass with dip units.
 */
using System;
using AndroidX.Fragment.App;
using Bririfen.Droid.Infrastructure;

namespace Bririfen.Droid.Fragments
{
    public class WFFragmentBase : Fragment
    {
		protected int defaultPadding = Platform.ConvertDpToPixel(20);
		protected int fontSizeHeader = 22;
		protected int fontSizeRegular = 17;
		protected int fontSizeSmall = 15;
		protected int fontSizeTiny = 12;
		protected int buttonHeight = Platform.ConvertDpToPixel(44);
		protected int buttonPadding = Platform.ConvertDpToPixel(10);
		protected int buttonHeightSmall = Platform.ConvertDpToPixel(28);
		protected int buttonFontSize = 15;
		protected int buttonFontSizeSmall = 12;

		protected string lineBreaker = Environment.NewLine;

		public WFFragmentBase()
		{
		}
    }
}
