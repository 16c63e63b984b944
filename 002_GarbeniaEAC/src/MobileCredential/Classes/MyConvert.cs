/*
 * Turns a string into a bool without throwing. Null or empty gives false, "1" gives true, and
 * other text goes to Convert.ToBoolean, where an unparseable value such as "0" or "yes" also gives
 * false.
 */
using System;

namespace Garbenia.EAC.MobileCredential.Classes
{
    public class MyConvert
    {
        public static bool ToBoolean(string boolStr)
        {
            var result = false;
            try
            {
                if(!String.IsNullOrEmpty(boolStr))
                {
                    if(boolStr.Equals("1"))
                    {
                        result = true;
                    }
                    else
                    {
                        // Convert.ToBoolean accepts only "True" or "False", ignoring case;
                        // anything else throws FormatException, which the empty catch turns into
                        // the initial false.
                        result = System.Convert.ToBoolean(boolStr);
                    }
                }
            }
            catch (Exception)
            {
                
            }
            return result;
        }
    }
}
