/*
 * Turns the launch address into the key/value Args table that other code reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace KDKTCourseLiving.Utils
{
    public static class Argument
    {
        public static Dictionary<string, string> Args = new Dictionary<string, string>();

        //scheme:action?k=v&k=v Launcher
        public static void SetParameter(string parameter)
        {
            // Only the text before the first space is used. For "x:login?userId=7&key=k Launcher",
            // the tail is dropped and the query yields userId=7 and key=k, URL-decoded so "+"
            // becomes a space. With no "?", Args ends up empty. Segments without "=" have null
            // keys and are filtered out.
            var url = parameter.Split(' ')[0];
            var query = HttpUtility.ParseQueryString(url.Contains("?") ? url.Substring(url.IndexOf('?') + 1) : "");
            Args = query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]);
        }
    }
}
