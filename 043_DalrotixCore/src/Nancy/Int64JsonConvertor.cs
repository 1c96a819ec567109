/*
 * Converts 64-bit integers for Nancy's JavaScriptSerializer. Serialize keeps values near zero as
 * JSON numbers and writes larger ones as strings. Deserialize turns any incoming primitive into a
 * long when it can.
 */
using System;
using System.Collections.Generic;
using global::Nancy.Json;

namespace Dalrotix.Core.Nancy
{
    // See this https://stackoverflow.com/questions/9683727/convert-ulong-long-to-javascript-friendly-number-for-json-in-c-sharp
    internal class Int64JsonConvertor : JavaScriptPrimitiveConverter
    {
        public override object Deserialize(object primitiveValue, Type type, JavaScriptSerializer serializer)
        {
            try
            {
                // Convert.ToInt64 throws on values it cannot convert or that overflow; the empty
                // catch then falls through, so "abc" comes back as "abc".
                return Convert.ToInt64(primitiveValue);
            }
            catch
            {
            }
            return primitiveValue;
        }

        public override object Serialize(object obj, JavaScriptSerializer serializer)
        {
            if(obj is long)
            {
                var val = ((long)obj);
                // Both bounds are exclusive: 99999999999998 stays a number, while 99999999999999
                // is returned as the string "99999999999999".
                if(val > -99999999999999 && val < 99999999999999) 
                    return val;
                else
                {
                    try
                    {
                        return obj.ToString();
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }

        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                yield return typeof(Int64);
            }
        }
    }
}
