/*
 * Two formatters check text as it is typed into a field, one accepting whole numbers and one
 * accepting decimals. Each accepts an empty string or a lone minus sign so the user can start
 * typing, then tries to parse the rest. When parsing fails, it rejects the edit and offers the
 * text minus its last character as the replacement.
 */
using System;
using Foundation;

namespace ZalvaVex.Mac
{
    [Register("IntegerNumberFormatterSubClass")]
    public class IntegerNumberFormatterSubClass : NSNumberFormatter
    {
        public IntegerNumberFormatterSubClass()
        {
        }

        /// <summary>
        /// The NSCoder, NSObjectFlag and IntPtr constructors let the Objective-C runtime create and
        /// load this registered class.
        /// </summary>
        public IntegerNumberFormatterSubClass(NSCoder coder) : base(coder)
        {

        }

        public IntegerNumberFormatterSubClass(NSObjectFlag objectFlag) : base(objectFlag)
        {

        }
        public IntegerNumberFormatterSubClass(IntPtr ptr) : base(ptr)
        {
        }

        public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
        {
            newString = partialString;
            error = null;
            if (partialString.Length == 0)
            {
                return true;
            }
            try
            {
                if (partialString.Length == 1 && partialString == "-")
                {
                    return true;
                }
                // Parsing is only a test and the result is discarded; "12a" fails here, so
                // newString becomes "12" and false is returned.
                Convert.ToInt32(partialString);
                return true;
            }
            catch (Exception)
            {
                newString = partialString.Substring(0, partialString.Length - 1);

                return false;
            }
        }
    }

    [Register("DecimalNumberFormatterSubClass")]
    public class DecimalNumberFormatterSubClass : NSNumberFormatter
    {
        public DecimalNumberFormatterSubClass()
        {
        }

        public DecimalNumberFormatterSubClass(NSCoder coder) : base(coder)
        {

        }

        public DecimalNumberFormatterSubClass(NSObjectFlag objectFlag) : base(objectFlag)
        {

        }
        public DecimalNumberFormatterSubClass(IntPtr ptr) : base(ptr)
        {
        }

        public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
        {
            newString = partialString;
            error = null;
            if (partialString.Length == 0)
            {
                return true;
            }
            try
            {
                if (partialString.Length == 1 && partialString == "-")
                {
                    return true;
                }
                Convert.ToDouble(partialString);
                return true;
            }
            catch (Exception)
            {
                newString = partialString.Substring(0, partialString.Length - 1);

                return false;
            }
        }
    }
}
