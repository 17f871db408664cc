/*
 * Round-trips a slide-show configuration through CFGFileManager and checks one ExceptionLogger
 * entry, read back from the dated log file in the working directory.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using BEAM.Managers;
using BEAM.Models;
using Xunit;

namespace BEAM.Tests
{
    public class FileTests
    {
        [Fact]
        public void SavedCFGFileOpensWithItsImagesAndSlideShow()
        {
            string image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            // Only the first image's file exists; OpenCFGFile is expected to drop the second,
            // whose path is never created.
            var images = new ObservableCollection<LoadedImageModel>
            {
                new LoadedImageModel { Number = 0, Name = "first.jpg", Path = image, ID = 77 },
                new LoadedImageModel { Number = 1, Name = "gone.jpg", Path = Path.Combine(Path.GetTempPath(), "gone.jpg"), ID = 78 },
            };
            string cfg = Path.GetTempFileName();

            CFGFileManager.CreateAndSaveCFGFile(cfg, images, "42", 30);
            LoadedImageModel opened = CFGFileManager.OpenCFGFile(cfg).Single();

            Assert.Equal((0, "first.jpg", image, 77UL), (opened.Number, opened.Name, opened.Path, opened.ID));
            // The slide-show readers take no path, so these asserts depend on the OpenCFGFile call
            // just above.
            Assert.Equal("42", CFGFileManager.ReadSlideShowIDFromFile());
            Assert.Equal(30, CFGFileManager.ReadSlideShowIntervalFromFile());

            // With an empty Images element and no slide-show values, the readers are expected to
            // fall back to ID "0" and interval 5.
            File.WriteAllText(cfg, "<File><Images/></File>");
            Assert.Empty(CFGFileManager.OpenCFGFile(cfg));
            Assert.Equal("0", CFGFileManager.ReadSlideShowIDFromFile());
            Assert.Equal(5, CFGFileManager.ReadSlideShowIntervalFromFile());
        }

        [Fact]
        public void ErrorLogEntryHoldsTheInnerMessageIndented()
        {
            // The Guid keeps the message unique, so Single picks this entry out of a log that may
            // already hold others from the same day.
            string message = "outer " + Guid.NewGuid();
            ExceptionLogger.WriteErrorLog(new Exception(message, new InvalidOperationException("inner cause")));

            string log = File.ReadAllText(Environment.CurrentDirectory + "\\ErrorsLog\\" + DateTime.Today.ToString("dd-MM-yy") + ".txt");
            string entry = log.Split("Log Entry : ").Single(e => e.Contains(message));
            Assert.Contains(message + Environment.NewLine + "\tInner exception message:inner cause", entry);
        }
    }
}
