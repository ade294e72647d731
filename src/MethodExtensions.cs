using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Extensions.Configuration;

namespace EvreTix.Core.Common
{
    public static class MethodExtensions
    {
        /// <summary>
        /// The caller's configuration, set once at start-up.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        public static T GetOptions<T>(this IConfiguration configuration, string section) where T : new()
        {
            var options = new T();
            configuration.GetSection(section).Bind(options);
            return options;
        }

        public static T ToEnum<T>(this string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value, true);
        }

        /// <summary>
        /// The [EnumMember] value of an enum member, or its name when it has none.
        /// </summary>
        public static string GetEnumValue(this Enum value)
        {
            var member = value.GetType().GetField(value.ToString())?.GetCustomAttribute<EnumMemberAttribute>();
            return member?.Value ?? value.ToString();
        }
    }
}
