/*
 * Event data that carries a single status string about a security event.
 */
using System;

namespace Alnovo.App.PCL.Interfaces
{
    public class SecurityEventArgs : EventArgs
    {
        public string Status { get; set; }
    }
}
