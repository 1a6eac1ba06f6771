using System;

namespace Evtanix.Umra.Commander.Classes {
    /// <summary>
    /// Contains the extention methods for arrays
    /// </summary>
    public static class ArraysUtilitiesMethods {
        /// <summary>
        /// Contains method, which checks if the element is in the array or not
        /// </summary>
        /// <param name="array">The input array</param>
        /// <param name="obj">The object to check</param>
        /// <returns>True if the element is in the array otherwise returns false</returns>
        public static bool Contains(this object[] array, object obj) {
            // A null array throws NullReferenceException from the foreach; an empty array yields
            // false.
            foreach (Object item in array) {
                // Object.Equals treats two nulls as equal and otherwise defers to the item's
                // Equals, so strings match by value.
                if (Object.Equals(obj, item))
                    return true;
            } // end of foreach
            return false;
        }
    }
}
