/*
 * Reads the text of the DescriptionAttribute on an enum member, by reflecting on the field that
 * backs the member's name.
 */
using System;
using System.Reflection;

namespace Utils
{
    public static class EnumExtensions
    {
        public static string? GetDescription(this Enum value)
        {
            try
            {
                var type = value.GetType();
                // A value with no named member makes GetName return null and GetField throw; the
                // catch then returns null.
                var memInfo = type.GetField(Enum.GetName(type, value));
                var attr = Attribute.GetCustomAttribute(memInfo, typeof(System.ComponentModel.DescriptionAttribute));
                var description = (attr as System.ComponentModel.DescriptionAttribute)?.Description;
                return description;
            }
            catch { }
            return null;
        }
    }
}
