using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace WelriNix
{
    /// <summary>
    /// Parameter of Progress event passed to callback
    /// </summary>
    public class ProgressInfo
    {
        /// <summary>
        /// Percent of total completion of the operation
        /// </summary>
        public int PercentTotal { get; set; }

        /// <summary>
        /// Operation context item (i.e. a file) that is currently being processed 
        /// </summary>
        public string CurrentItem { get; set; }

        /// <summary>
        /// Describes the object
        /// </summary>
        /// <returns>String with descriptions</returns>
        public string Describe()
        {
            // Produces two lines, for example "PercentTotal: 40" and "Current: a.txt"; a null
            // CurrentItem prints as "Current: ".
            var b = new StringBuilder();
            b.AppendLine(string.Format("PercentTotal: {0}", PercentTotal));
            b.AppendLine("Current: " + CurrentItem);

            return b.ToString();
        }
    }
}
