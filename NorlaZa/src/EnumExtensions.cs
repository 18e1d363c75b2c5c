using System;

namespace NorlaZa
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's Description text, as Converters.FromEnumToString gives it.
        /// </summary>
        public static string FromEnumToString(this Enum enumValue)
        {
            return Converters.FromEnumToString(enumValue);
        }
    }
}
