/*
 * Validation attributes used by the view models. Null or empty strings pass every check here;
 * [Required] or the models' Validate methods deal with missing values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Dorrevio.Net.Validation
{
    /// <summary>Matches the whole value against a pattern read from a static string property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
    public class RegexValidator : ValidationAttribute
    {
        /// <summary>
        /// Names a public static string property or field on RegularExpressionResourceType that
        /// holds the pattern. It is read only when Pattern is null.
        /// </summary>
        public string RegularExpressionResourceName { get; set; }
        public Type RegularExpressionResourceType { get; set; }
        public string Pattern { get; set; }

        public RegexValidator() { }
        public RegexValidator(string pattern) { Pattern = pattern; }

        /// <summary>
        /// Pattern wins whenever it is set, even if the resource names are set too. Otherwise a
        /// public static property is looked up first, then a public static field of the same name.
        /// A missing member or a non-string value throws InvalidOperationException, and this
        /// happens at the first validation of a non-empty value rather than when the attribute is
        /// built.
        /// </summary>
        public string GetPattern()
        {
            if (Pattern != null) return Pattern;
            if (RegularExpressionResourceType == null || string.IsNullOrEmpty(RegularExpressionResourceName))
                throw new InvalidOperationException("RegexValidator needs a Pattern or a RegularExpressionResourceName and RegularExpressionResourceType.");
            var p = RegularExpressionResourceType.GetProperty(RegularExpressionResourceName, BindingFlags.Public | BindingFlags.Static);
            object v = p != null ? p.GetValue(null)
                : RegularExpressionResourceType.GetField(RegularExpressionResourceName, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return v as string ?? throw new InvalidOperationException("No regular expression named " + RegularExpressionResourceName + " in " + RegularExpressionResourceType.FullName + ".");
        }

        public override bool IsValid(object value)
        {
            // Non-string values are formatted with the invariant culture, so a decimal 1.5 is
            // checked as "1.5" whatever the thread culture is. Null becomes an empty string, which
            // passes on the next line.
            string s = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(s)) return true;
            Match m = Regex.Match(s, GetPattern());
            // Regex.Match finds the first match anywhere, so the match must also start at 0 and
            // cover the whole value. With "[0-9]+" against "12a", the match "12" sits at index 0
            // but its length is 2, not 3, so the value fails.
            return m.Success && m.Index == 0 && m.Length == s.Length;
        }
    }

    /// <summary>The value must be a bool (true or false); null fails.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class BooleanRequired : ValidationAttribute
    {
        public BooleanRequired() : base("The {0} field must be true or false.") { }
        /// <summary>
        /// Only the type is checked, so false passes as well as true. Null and the string "true"
        /// fail.
        /// </summary>
        public override bool IsValid(object value) => value is bool;
    }

    /// <summary>One e-mail address (local@domain.tld).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class EmailFormat : ValidationAttribute
    {
        public const string Pattern = @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$";
        public EmailFormat() : base("Please enter a valid Email Address.") { }
        public override bool IsValid(object value)
        {
            string s = value as string;
            return string.IsNullOrEmpty(s) || Regex.IsMatch(s.Trim(), Pattern);
        }
    }

    /// <summary>"AM" or "PM" in any case.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class AMPMFormat : ValidationAttribute
    {
        public AMPMFormat() : base("The {0} field must be AM or PM.") { }
        public override bool IsValid(object value)
        {
            string s = value as string;
            // Exact two-letter comparison ignoring case: "am" passes, while "A.M." and " PM" fail.
            return string.IsNullOrEmpty(s) || string.Equals(s, "AM", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "PM", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A backup configuration name of at most MaxLength characters.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class BackupConfigurationNameLength : ValidationAttribute
    {
        public const int MaxLength = 50;
        public BackupConfigurationNameLength() : base("The {0} field must be 50 characters or fewer.") { }
        /// <summary>
        /// Non-strings, null included, pass. Length counts UTF-16 characters, so 50 passes and 51
        /// fails. The message in the constructor spells out 50, so it must change together with
        /// MaxLength.
        /// </summary>
        public override bool IsValid(object value) => !(value is string s) || s.Length <= MaxLength;
    }
}
