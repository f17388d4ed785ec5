/*
 * Wraps a string-keyed dictionary of objects with typed getters that convert whatever is stored.
 * Each typed getter returns its default for a null value and uses a value of the matching type
 * directly. Other numeric types are converted, and anything else is parsed from text, with a parse
 * failure logged and the default kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaStreamSrcBrivavanMulticast;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class OBDERELProperties
    {
        private IDictionary<string, Object> properties = new BrivavanDictionary<string, Object>();

        public void setProperty(String name, Object value)
        {
            properties.Add(name, value);
        }

        public Object getProperty(String name)
        {
            return properties[name];
        }

        public String getPropertyStr(String name)
        {
            String val = (String)properties[name];
            return val;
        }

        public String getPropertyStr(String name, String defaultVal)
        {
            var val = (String)properties[name];
            // A null stored value gives defaultVal. A stored value that is not a string makes the
            // cast throw.
            if (val == null)
                val = defaultVal;
            return val;
        }

        public bool getPropertyBoolean(String name, bool defaultVal)
        {
            bool ret = defaultVal;
            var val = properties[name];
            if (val != null)
            {
                if (val is bool)
                    ret = (bool)val;
                else
                {
                    var valStr = val.ToString();
                    try
                    {
                        // Any text starting with t or y, in any case, is true: "TRUE", "yes" and
                        // "Y" give true, while "no", "1" and "" give false.
                        ret = valStr.ToLower().StartsWith("t") || valStr.ToLower().StartsWith("y");
                    }
                    catch (Exception e)
                    {
                        OBDERELLoggerFactory.getLogger(null).error("getPropertyBoolean: " + e.ToString());
                    }
                }
            }
            return ret;
        }

        public int getPropertyInt(String name, int defaultVal)
        {
            int ret = defaultVal;
            var val = properties[name];
            if (val != null)
            {
                if (val is int)
                    ret = (int)val;
                else if (val is long)
                    ret = (int)(long)val;
                else if (val is double)
                    ret = (int)Math.Round((double)val);
                else
                {
                    try
                    {
                        // A value that is neither a number nor a string, such as a bool, fails the
                        // cast. That error is caught, logged and leaves the default, the same as a
                        // bad number string.
                        ret = int.Parse((String)val);
                    }
                    catch (Exception e)
                    {
                        OBDERELLoggerFactory.getLogger(null).error("getPropertyInt: " + e.ToString());
                    }
                }
            }
            return ret;
        }

        public long getPropertyLong(String name, long defaultVal)
        {
            long ret = defaultVal;
            var val = properties[name];
            if (val != null)
            {
                if (val is int)
                    ret = (int)val;
                else if (val is long)
                    ret = (long)val;
                else if (val is double)
                    ret = (long)Math.Round((double)val);
                else
                {
                    try
                    {
                        ret = long.Parse((String)val);
                    }
                    catch (Exception e)
                    {
                        OBDERELLoggerFactory.getLogger(null).error("getPropertyLong: " + e.ToString());
                    }
                }
            }
            return ret;
        }

        public double getPropertyDouble(String name, double defaultVal)
        {
            double ret = defaultVal;
            var val = properties[name];
            if (val != null)
            {
                if (val is int)
                    ret = (int)val;
                else if (val is long)
                    ret = (long)val;
                else if (val is double)
                    ret = (double)val;
                else
                {
                    try
                    {
                        // double.Parse follows the current culture, so the decimal separator it
                        // accepts depends on the machine's settings.
                        ret = double.Parse((String)val);
                    }
                    catch (Exception e)
                    {
                        OBDERELLoggerFactory.getLogger(null).error("getPropertyDouble: " + e.ToString());
                    }
                }
            }
            return ret;
        }

        public void putAll(OBDERELProperties from)
        {
            // Copies each entry of from through Add. The value references are shared, not cloned.
            foreach (var key in from.properties.Keys)
            {
                properties.Add(key, from.properties[key]);
            }
        }
    }
}
