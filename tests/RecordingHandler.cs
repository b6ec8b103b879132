/*
 * Gathers every message, log line and exception text passed to it into one list, in arrival order.
 */
using System;
using System.Collections.Generic;
using PELNENIX.DGT.Interfaces;

namespace quarovo.Tests
{
    /// <summary>Keeps what Devices and the models report.</summary>
    public class RecordingHandler : IExceptionHandler
    {
        public readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Stores the full ToString text, stack trace included.
        /// </summary>
        public void HandleException(Exception ex) { Lines.Add(ex.ToString()); }
        public void Log(string msg) { Lines.Add(msg); }
        public void Info(string msg) { Lines.Add(msg); }
    }
}
