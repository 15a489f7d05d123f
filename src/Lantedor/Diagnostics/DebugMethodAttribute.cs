using System;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Name and description of a command of the diagnostic console.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DebugMethodAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
