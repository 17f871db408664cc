/*
 * Carries one progress message about a test to OnTestProgress handlers, together with the handler
 * delegate and an enum of test results.
 */
using System;

namespace BEAM.FactoryTest.Models
{
    public class TestProgressEventArgs : EventArgs
    {
        public TestModel Test;
        public string Message;
        /// <summary>
        /// FactoryTestRunner sets this to false in every event it raises.
        /// </summary>
        public bool Failed;

        public TestProgressEventArgs(TestModel test, string message, bool failed)
        {
            Test = test;
            Message = message;
            Failed = failed;
        }
    }
    public delegate void TestProgressEventHandler(object sender, TestProgressEventArgs e);

    public enum TestResultEnum
    {
        None = 0,
        Pass = 1,
        Fail = 2,
    }

}
