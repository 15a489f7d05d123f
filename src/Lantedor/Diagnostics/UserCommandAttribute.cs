using System;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Marks a method as a command of the diagnostic console.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UserCommandAttribute : Attribute
    {
        public UserCommandAttribute(string category)
        {
            Category = category;
        }

        /// <summary>
        /// Category the command is listed under.
        /// </summary>
        public string Category { get; }
    }
}
