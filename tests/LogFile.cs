using System;
using System.IO;
using System.Threading;
using Cobra.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkflowServerBL.Tests
{
    /// <summary>
    /// Reads what the code logged through the host stand-in's log file since a mark.
    /// </summary>
    internal class LogFile
    {
        private static readonly string FileName = Path.Combine(CobraMain.ProgramPath, "AutomationServer.log");
        private readonly long _mark = File.Exists(FileName) ? new FileInfo(FileName).Length : 0;

        public string Since()
        {
            if (!File.Exists(FileName)) return "";
            using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(_mark, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Waits up to ten seconds for a text that a timer logs.
        /// </summary>
        public string WaitFor(string text)
        {
            for (var tries = 0; tries < 100 && !Since().Contains(text); tries++) Thread.Sleep(100);
            Assert.Contains(text, Since());
            return Since();
        }
    }
}
