using System;

namespace RENSAREN.Net.BIDHASP.Spoke
{
    /// <summary>
    /// Class AssignedIdEventArgs.
    /// Implements the <see cref="System.EventArgs" />
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class AssignedIdEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssignedIdEventArgs"/> class.
        /// </summary>
        /// <param name="assignedId">The assigned identifier.</param>
        public AssignedIdEventArgs(int assignedId) => AssignedId = assignedId;
        /// <summary>
        /// Gets the assigned identifier.
        /// </summary>
        /// <value>The assigned identifier.</value>
        public int AssignedId { get; private set; }
    }
}
