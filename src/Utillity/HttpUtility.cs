/*
 * Parses URL query strings into a dictionary whose ToString writes them back as name=value pairs
 * joined by "&". It also checks whether a server accepts a connection. The public ParseQueryString
 * rejects nulls, strips one leading "?" and fills an HttpQSCollection through the internal parser.
 * The refresh tasks remove and add refreshReason on that result and splice its ToString back into
 * a URL. IsConnectedToServer relaxes StrictMode for the calling thread during the connect and
 * restores the previous policy afterwards.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using Android.OS;
using Java.Lang;
using Java.Net;
using Console = System.Console;
using Encoding = System.Text.Encoding;
using Calendar = Java.Util.Calendar;
using TimeZone = Java.Util.TimeZone;

namespace KioskAndroid.Utillity
{
    public sealed class HttpUtility
    {
        public static Dictionary<string, string> ParseQueryString(string query)
        {
            return ParseQueryString(query, Encoding.UTF8);
        }

        public static Dictionary<string, string> ParseQueryString(string query, Encoding encoding)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }
            // An empty query or a lone "?" yields an empty collection, whose ToString is "".
            if ((query.Length == 0) || ((query.Length == 1) && (query[0] == '?')))
            {
                return new HttpQSCollection();
            }
            if (query[0] == '?')
            {
                query = query.Substring(1);
            }
            HttpQSCollection result = new HttpQSCollection();
            ParseQueryString(query, encoding, result);
            return result;
        }

        /// <summary>
        /// Returns true when a connection opens within timeout milliseconds and false on any
        /// exception. PermitAll lets the connect run even on a thread where StrictMode forbids
        /// network access. The finally block restores the caller's policy on both paths. No
        /// response is read, so the HTTP status plays no part.
        /// </summary>
        public static bool IsConnectedToServer(string url, int timeout)
        {
            var policy = StrictMode.GetThreadPolicy();
            var policies = new StrictMode.ThreadPolicy.Builder().PermitAll().Build();
            StrictMode.SetThreadPolicy(policies);
            try
            {
                URL myUrl = new URL(url);
                URLConnection connection = myUrl.OpenConnection();
                connection.ConnectTimeout = timeout;
                connection.Connect();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                StrictMode.SetThreadPolicy(policy);
            }
        }
        /// <summary>
        /// HTML entities are decoded first, so "&amp;amp;" acts as a separator. Pairs split on
        /// "&amp;", and only the first "=" separates name from value: "a=1&amp;b=x=y" gives a:"1"
        /// and b:"x=y". A pair without "=", or the empty one after a trailing "&amp;", has no name
        /// and is skipped. A repeated name throws, because Add rejects duplicate keys.
        /// </summary>
        internal static void ParseQueryString(string query, Encoding encoding, Dictionary<string, string> result)
        {
            if (query.Length == 0)
            {
                return;
            }

            string decoded = WebUtility.HtmlDecode(query);
            int decodedLength = decoded.Length;
            int namePos = 0;
            bool first = true;
            // Each pass handles one pair. namePos becomes -1 on the last pair, which ends the loop
            // through the break below.
            while (namePos <= decodedLength)
            {
                int valuePos = -1, valueEnd = -1;
                // The scan records the first "=" after namePos and stops at the next "&", so later
                // "=" characters stay in the value.
                for (int q = namePos; q < decodedLength; q++)
                {
                    if (valuePos == -1 && decoded[q] == '=')
                    {
                        valuePos = q + 1;
                    }
                    else if (decoded[q] == '&')
                    {
                        valueEnd = q;
                        break;
                    }
                }

                if (first)
                {
                    first = false;
                    // A "?" that survives at the start, for example when this method is called
                    // directly, is skipped once for the first pair only.
                    if (decoded[namePos] == '?')
                        namePos++;
                }

                string name;
                // For "a=1&&c=2", the second pass starts at index 4 on "&", finds no "=", and
                // yields an empty value with no name, so it is dropped. The third pass then reads
                // c:"2".
                if (valuePos == -1)
                {
                    name = null;
                    valuePos = namePos;
                }
                else
                {
                    name = WebUtility.UrlDecode(decoded.Substring(namePos, valuePos - namePos - 1));
                }
                // With no "&" left, this is the last pair, and its value runs to the end of the
                // string.
                if (valueEnd < 0)
                {
                    namePos = -1;
                    valueEnd = decoded.Length;
                }
                else
                {
                    namePos = valueEnd + 1;
                }
                string value = WebUtility.UrlDecode(decoded.Substring(valuePos, valueEnd - valuePos));

                if (name != null)
                    result.Add(name, value);
                if (namePos == -1)
                    break;
            }
        }

        private sealed class HttpQSCollection : Dictionary<string, string>
        {
            /// <summary>
            /// Writes the pairs in the dictionary's enumeration order as key=value, without
            /// URL-encoding them again.
            /// </summary>
            public override string ToString()
            {
                if (Count == 0)
                {
                    return "";
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (string key in Keys)
                {
                    sb.AppendFormat("{0}={1}&", key, this[key]);
                }
                // Removes the trailing "&" left by the loop.
                if (sb.Length > 0)
                    sb.Length--;
                return sb.ToString();
            }
        }
    }
}
