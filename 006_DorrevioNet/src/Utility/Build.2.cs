/*
 * Exposes build hash, date and version, parsed once from the assembly's AssemblyDescription in the
 * form "hash^date". If the description has no '^', all three keep their placeholder defaults.
 */
using System;
using System.Reflection;

namespace Dorrevio.Net.Utility
{
    public static class Build
    {
        public static string Version { get; set; } = "v?.?.?";
        public static string Date { get; set; } = "unknown date";
        public static string Hash { get; set; } = "unknown hash";

        static Build()
        {
            //from "AssemblyDescription" string provided via
            // ext:msbuild:AddAttributes in Dorrevio.Net.Utility.csproj :
            // <hash>^<date>
            var ass = typeof(Build).Assembly;
            string adesc = ass.                              // note format in csproj
                GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? string.Empty;
            string[] elems = adesc.Split("^");
            if (elems.Length > 1) {
                Hash = elems[0];
                // Underscores in the date part become commas; for example, "abc^x_y" gives Hash
                // "abc" and Date "x,y". The assembly version is taken only when parsing succeeds.
                Date = elems[1].Replace("_", ",");
                Version = ass.GetName().Version.ToString();
            }
        }
    }
}
