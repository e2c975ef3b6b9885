namespace Janus.Utils
{
    class JStrings
    {
        public static string Capitalise(string value)
        {
            // Uppercases the first word character of the string and any word character right after
            // whitespace. The rest of each word is left as is, so "hELLO world" becomes "HELLO
            // World".
            return value != null ? System.Text.RegularExpressions.Regex.Replace(value, @"(^\w)|(\s\w)", m => m.Value.ToUpper()) : null;
        }

        public static string FormatSecondsAsHMMSS(long seconds)
        {
            var t = System.TimeSpan.FromSeconds(seconds);
            // Under an hour the result is M:SS, for example 75 gives "1:15". From an hour up, 3725
            // gives "1:02:05". Hours come from TimeSpan.TotalHours, so whole days count: 90000
            // seconds gives "25:00:00".
            return (seconds < (60 * 60)) ?
                string.Format("{0:D}:{1:D2}", t.Minutes, t.Seconds) :
                string.Format("{0:D}:{1:D2}:{2:D2}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        public static string EscapeForHTML(string text)
        {
            // The ampersand must be replaced first; otherwise the '&' in "&lt;" and "&gt;" would
            // be escaped a second time. Quotes are not escaped.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
