using System;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Contains the result of an OptiX operation.
    /// </summary>
    public class RTResultEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor, so handlers cannot change it.
        /// </summary>
        public RTresult Result { get; private set; }
        public RTResultEventArgs(RTresult r)
        {
            Result = r;
        }
    }
}
