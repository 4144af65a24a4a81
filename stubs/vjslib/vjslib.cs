// Stand-in for the J# runtime (vjslib.dll, com.ms.vjsharp.*), which no registry serves:
// only the members that the program calls.
using System;
using System.Reflection;

namespace com.ms.vjsharp.cor
{
    [AttributeUsage(AttributeTargets.All)]
    public class JavaFlagsAttribute : Attribute
    {
        public JavaFlagsAttribute(int flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class JavaThrownExceptionsAttribute : Attribute
    {
        public JavaThrownExceptionsAttribute(string exceptions)
        {
        }
    }
}

namespace com.ms.vjsharp.lang
{
    public class ObjectImpl
    {
        // A shallow copy of the object, as Java's Object.clone makes it.
        public static object clone(object obj)
        {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(obj, null);
        }
    }
}

namespace com.ms.vjsharp.util
{
    public class Utilities
    {
        // Java's (int) cast: NaN gives 0, out of range gives int.MinValue or int.MaxValue, else toward zero.
        public static int doubleToInt(double d)
        {
            if (double.IsNaN(d))
                return 0;
            if (d <= int.MinValue)
                return int.MinValue;
            if (d >= int.MaxValue)
                return int.MaxValue;
            return (int)d;
        }

        // The stand-in holds nothing to release once Main returns.
        public static void cleanupAfterMainReturns()
        {
        }
    }
}
