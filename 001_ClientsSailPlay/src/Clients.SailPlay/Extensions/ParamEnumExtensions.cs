/*
 * Reads the EnumMember attribute value of an enum member so it can serve as a request parameter
 * name.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Clients.SailPlay.Extensions;

public static class ParamEnumExtensions
{
    /// <summary>
    /// Returns name of a Query Param Key
    /// </summary>
    public static string GetParamName(this Enum value)
    {
        var enumType = value.GetType();
        // GetName returns null for a value with no named member, such as a cast number or a flag
        // combination. In that case the method returns null, and so does a member without
        // EnumMember.
        var enumName = Enum.GetName(enumType, value);
        if (enumName != null)
        {
            var fieldInfo = enumType.GetField(enumName);
            if (fieldInfo != null)
            {
                if (Attribute.GetCustomAttribute(fieldInfo, typeof(EnumMemberAttribute)) is EnumMemberAttribute
                    enumMemberAttribute)
                {
                    return enumMemberAttribute.Value;
                }
            }
        }

        return null;
    }
}
