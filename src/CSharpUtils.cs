/*
 * Provides Java-style helpers: a substring that takes an end index instead of a length, and the
 * current UTC time in milliseconds since the Unix epoch.
 */
using System;
using MediaStreamSrcBrivavanMulticast;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class CSharpUtils
    {
        public static String javaSubString(String str, int start, int stop)
        {            
            // Example: ("abcdef", 1, 4) calls Substring(1, 3) and gives "bcd". A stop below start
            // throws.
            return (str.Substring(start, stop - start));
        }
     
        public static long currentTimeMillis()
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast drops fractional milliseconds.
            long millisec = (long)t.TotalMilliseconds;
            return millisec;
        }
    }
}
