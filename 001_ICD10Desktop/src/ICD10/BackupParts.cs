/*
 * Bit flags that combine Favorites, Notes and Journal into one selectable set.
 */
using System;
using System.Windows.Forms;

namespace ICD10
{
    [Flags]
    internal enum BackupParts
    {
        None = 0,
        Favorites = 1,
        Notes = 2,
        Journal = 4,
        /// <summary>
        /// Equals 7, from 1 | 2 | 4.
        /// </summary>
        All = Favorites | Notes | Journal
    }
}
