/*
 * Adds an extension that turns an enum value into the text of its DescriptionAttribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Obvavio.Blazor.PeerJS.Extents
{
    public static class EnumExtent
    {
        public static string GetDescription(this Enum value)
        {
            // Falls back to ToString when the member has no attribute; a value with no named
            // field, such as an undefined number, throws instead.
            return (value.GetType().GetField(value.ToString()) ?? throw new NullReferenceException("value"))
                .GetCustomAttribute<DescriptionAttribute>()
                ?.Description ?? value.ToString();
        }
    }
}
