using System;

namespace PrilaRo.Common.Utilities
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ArgumentCheck
    {
        /// <summary>
        /// Throws an ArgumentNullException naming the argument when its value is null.
        /// </summary>
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
