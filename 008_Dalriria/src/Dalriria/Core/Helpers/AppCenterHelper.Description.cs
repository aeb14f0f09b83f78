using System;
using System.ComponentModel;
using System.Reflection;

namespace Dalriria.Core.Helpers
{
    public static partial class AppCenterHelper
    {
        /// <summary>
        /// The [Description] text of an enum value; null when the value has none.
        /// </summary>
        private static string GetDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        }
    }
}
