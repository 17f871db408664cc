/*
 * Appends an exception's details to a per-day text file in an ErrorsLog folder under the current
 * directory, creating the folder and file when needed. Each entry holds an invariant-culture
 * timestamp, the message, each inner exception message, and the top exception's stack trace.
 */
using System;
using System.Globalization;
using System.IO;

namespace BEAM.Managers
{
    public static class ExceptionLogger
    {
        public static void WriteErrorLog(Exception exception)
        {
            string output = Environment.CurrentDirectory + "\\ErrorsLog\\";
            // The day-month-two-digit-year name puts all errors from one day in the same file.
            string errorLog = output + DateTime.Today.ToString("dd-MM-yy") + ".txt";

            if (!Directory.Exists(output))
            {
                Directory.CreateDirectory(output);
            }

            if (!File.Exists(errorLog))
            {
                File.Create(errorLog).Close();
            }

            using (StreamWriter w = File.AppendText(errorLog))
            {
                w.WriteLine("\r\nLog Entry : ");
                w.WriteLine("{0}", DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
                w.WriteLine("Error messages:");
                w.WriteLine(exception.Message);

                var tempException = exception.InnerException;
                var tab = "\t";
                // Walks the whole InnerException chain, indenting each level by one more tab: one
                // tab for the first inner message, two for the second.
                while (tempException != null)
                {
                    w.WriteLine(tab + "Inner exception message:" + tempException.Message);
                    tempException = tempException.InnerException;
                    tab += "\t";
                }

                w.WriteLine($"StackTrace: {exception.StackTrace}");
                w.WriteLine("__________________________");

                w.Flush();
                w.Close();
            }
        }
    }
}
