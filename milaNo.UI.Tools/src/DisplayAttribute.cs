using System;
using System.ComponentModel;

namespace milaNo.UI.Tools
{
    /// <summary>
    /// The text shown for an enum value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayAttribute : Attribute
    {
        public string Text;

        public DisplayAttribute(string text)
        {
            Text = text;
        }
    }

    public static class EnumExtensionMethods
    {
        /// <summary>
        /// The Display text of the value; else its Description text; else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
                return value.ToString();
            var display = (DisplayAttribute)Attribute.GetCustomAttribute(field, typeof(DisplayAttribute));
            if (display != null)
                return display.Text;
            var description = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            if (description != null)
                return description.Description;
            return value.ToString();
        }
    }

    /// <summary>
    /// The way the entries of a value picker flow within a column.
    /// </summary>
    public enum FlowDirection
    {
        TopToBottom,
        BottomToTop
    }
}
