/*
 * Turns a toolbar title into white sans-serif-light HTML with the last word bold, and converts
 * such HTML into spanned text.
 */
using System;

using Android.Text;
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Bririfen.Droid.Infrastructure
{
    public static class ToolbarTitleFormatter
    {
        public static string Format(string title)
        {
            String result = String.Empty;

            List<string> parts = title.ToUpper().Split(' ').ToList();
            int counter = 1;

            parts.ForEach(part =>
            {
                // counter starts at 1, so only the last word fails this test; "my title" gives
                // "MY" plus a space, then bold "TITLE".
                if (counter < parts.Count)
                {
                    result += String.Format("<font face='sans-serif-light' color='#ffffff'>{0}</font>", part) + " ";
                }
                else
                {
                    result += String.Format("<font face='sans-serif-light' color='#ffffff'><b>{0}</b></font>", part);
                }
                counter++;
            });
            return result;
        }

        public static ISpanned HtmlFormat(string title)
        {
            ISpanned result;
            // Before Android N only the one-argument FromHtml exists; ModeLegacy keeps the same
            // parsing on later versions.
            if (Build.VERSION.SdkInt < BuildVersionCodes.N)
            {
                result = Html.FromHtml(title);
            }
            else
            {
                result = Html.FromHtml(title, FromHtmlOptions.ModeLegacy);
            }
            return result;
        }
    }
}
