namespace Dalriria.Core.Helpers
{
    using System;

    public static class EnumExt
    {
        /// <summary>
        /// Check to see if a flags enumeration has a specific flag set.
        /// </summary>
        /// <param name="variable">Flags enumeration to check.</param>
        /// <param name="value">Flag to check for.</param>
        /// <returns></returns>
        public static bool HasFlag(this Enum variable, Enum value)
        {
            // A null variable counts as having no flag, while a null flag is treated as a caller
            // error.
            if (variable == null)
                return false;

            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Not as good as the .NET 4 version of this function, but should be good enough
            if (value.GetType() != variable.GetType())
            {
                throw new ArgumentException(string.Format(
                    "Enumeration type mismatch.  The flag is of type '{0}', was expecting '{1}'.",
                    value.GetType(), variable.GetType()));
            }

            // Compares as ulong so any underlying enum type works; a zero flag always returns
            // true.
            ulong num = Convert.ToUInt64(value);
            return ((Convert.ToUInt64(variable) & num) == num);
        }

        /// <summary>
        /// Check to see if a flags enumeration has a specific flag set.
        /// </summary>
        /// <param name="variable">Flags enumeration to check</param>
        /// <param name="values">The params array of flags to check for.</param>
        /// <returns></returns>
        public static bool HasOneOfFlags(this Enum variable, params Enum[] values)
        {
            // An empty list returns false; each flag is checked with HasFlag and can throw as it
            // does.
            foreach (var value in values)
            {
                //if the flag exists returns true
                if (HasFlag(variable, value))
                    return true;
            }

            //if none of the flag not found return false
            return false;
        }

        /// <summary>
        /// Check to see if a flags enumeration has all specific flags set.
        /// </summary>
        /// <param name="variable">Flags enumeration to check</param>
        /// <param name="values">The params array of flags to check for.</param>
        /// <returns></returns>
        public static bool HasAllFlags(this Enum variable, params Enum[] values)
        {
            // An empty list returns true.
            foreach (var value in values)
            {
                //if the value doesn't exist return false
                if (!HasFlag(variable, value))
                    return false;
            }

            // if all exist, return true
            return true;
        }
    }
}
