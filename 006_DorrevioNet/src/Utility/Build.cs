/*
 * Exposes build metadata as static properties, filled once by a static constructor from the
 * assembly's description attribute. The placeholders stay when that attribute is missing or holds
 * no caret.
 */
using System.Reflection;
using System;


namespace Dorrevio.Net.Utility
{
    public static class Build
    {
        public static string Version { get; set; } = "v?.?.?";
        public static string Date { get; set; } = "unknown date";
        public static string Hash { get; set; } = "unknown hash";

        static Build()
        {
            Assembly assembly = typeof(Build).Assembly;

            // Get the custom attribute
            AssemblyDescriptionAttribute descriptionAttribute = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            string description = descriptionAttribute?.Description ?? string.Empty;

            // Split the description into hash and date
            string[] parts = description.Split("^");

            // For example, the description "h^x_y" gives Hash "h" and Date "x,y". Without a caret,
            // Version also keeps its placeholder.
            if (parts.Length > 1)
            {
                Hash = parts[0];
                Date = parts[1].Replace("_", ",");
                Version = assembly.GetName().Version.ToString();
            }
        }
    }

}
