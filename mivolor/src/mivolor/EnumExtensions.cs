/*
 * Returns the text of an enum value's DescriptionAttribute. It falls back to the value's name when
 * the member has no such attribute, and when the value matches no declared member, such as an
 * undefined number.
 */
using System;


namespace mivolor
{
    public static class EnumExtensions
    {
        public static string Description(this Enum enumValue)
        {
            var enumType = enumValue.GetType();
            var field = enumType.GetField(enumValue.ToString());
            if (field == null)
                return enumValue.ToString();
            var attributes = field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if (attributes.Length > 0)
                return ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description;
            return enumValue.ToString();
        }
    }
}
