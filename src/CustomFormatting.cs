using System;
using CustomExtensions;

namespace TicketDbg
{
    public class CustomFormatting : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
                return this;
            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (String.IsNullOrEmpty(format))
                return DefaultHandler(format, arg);
            if (format.Equals("X8`"))
            {
                var ui64 = Convert.ToUInt64(arg);
                if (Environment.Is64BitProcess)
                {
                    return String.Format("{0:X8}`{1:X8}", (ui64 & 0xFFFFFFFF00000000) >> 32, ui64 & 0xFFFFFFFF);
                }
                else
                {
                    return String.Format("{0:X8}", ui64 & 0xFFFFFFFF);
                }
            }
            return DefaultHandler(format, arg);
        }

        private string DefaultHandler(string format, object arg)
        {
            if (arg is IFormattable)
            {
                return ((IFormattable)arg).ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            }
            else if (arg != null)
            {
                return arg.ToString();
            }
            return String.Empty;
        }
    }
}
