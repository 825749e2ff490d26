/*
 * Marks ResponseCodes members as success or failure through an attribute, and IsOk reads that mark
 * back by reflection. A value counts as OK only when its member carries IsOk(true). Members
 * without the attribute, and undefined numeric values, count as failures.
 */
using System;


namespace mivolor
{
    public class IsOkAttribute : Attribute
    {
        public bool IsOkProperty { get; }

        public IsOkAttribute(bool isOkProperty)
        {
            IsOkProperty = isOkProperty;
        }
    }

    public static class ResponseCodesExtensions
    {
        public static bool IsOk(this ResponseCodes value)
        {
            var field = typeof(ResponseCodes).GetField(value.ToString());
            var isOkAttribute = field == null ? null : (IsOkAttribute)Attribute.GetCustomAttribute(
                field,
                typeof(IsOkAttribute));

            return isOkAttribute != null && isOkAttribute.IsOkProperty;
        }
    }
}
