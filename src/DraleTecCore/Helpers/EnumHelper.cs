using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace DraleTecCore.Helpers;

public static class EnumHelper
{
    /// <summary>The member's [Display(Name)], or its name when it has none.</summary>
    public static string GetDisplayValue(this Enum value)
    {
        var member = value.GetType().GetField(value.ToString());
        return member?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? value.ToString();
    }
}
