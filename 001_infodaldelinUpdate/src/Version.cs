#region Using directives

using System;
using System.Reflection;

#endregion



namespace info.daldelin.Update
{
    class Version
    {
        public static String GetShortVersion()
        {
            System.Version v = Assembly.GetExecutingAssembly().GetName().Version;

            return v.Major + "." + v.Minor;
        }

        public static String GetCopyright()
        {
            object[] attributes;

            attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            // Needs the assembly to carry an AssemblyCopyrightAttribute.
            return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        }
    }
}
