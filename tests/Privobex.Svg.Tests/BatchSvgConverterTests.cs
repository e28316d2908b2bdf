/*
 * Tests that batch conversion keeps going past a source file it cannot read, writes the images for
 * the files before and after that one, and then throws a single aggregate failure that names the
 * bad file. A second test checks that passing no list at all throws straight away.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using Xunit;

namespace Privobex.Svg.Tests
{
    public class BatchSvgConverterTests
    {
        [WpfFact]
        public void ConvertGoesOnAfterAFailedFileAndThrowsItsFailureAtTheEnd()
        {
            var folder = SvgFiles.NewFolder();
            var rect = "<rect width=\"10\" height=\"10\" fill=\"#FF0000\"/>";
            var missing = Path.Combine(folder, "missing.svg");

            // Only an exception thrown in this domain is seen here, so the missing file's own
            // exception stays unseen when the files are converted in the separate domain.
            var thrownHere = false;
            // The folder name is a random GUID, so the flag is set only by a first-chance
            // exception whose message mentions this test's own files, not by unrelated exceptions.
            EventHandler<FirstChanceExceptionEventArgs> handler = (sender, e) => thrownHere |= e.Exception.Message.Contains(Path.GetFileName(folder));
            AppDomain.CurrentDomain.FirstChanceException += handler;
            AggregateException exception;
            try
            {
                exception = Assert.Throws<AggregateException>(() => BatchSvgConverter.Convert(new[]
                {
                    new FilePair(SvgFiles.Write(folder, "first.svg", rect), Path.Combine(folder, "first.png")),
                    new FilePair(missing, Path.Combine(folder, "missing.png")),
                    new FilePair(SvgFiles.Write(folder, "second.svg", rect), Path.Combine(folder, "second.png"))
                }));
            }
            finally
            {
                // Removing the handler in finally stops it from watching exceptions in later
                // tests, even when the assertion inside the try fails.
                AppDomain.CurrentDomain.FirstChanceException -= handler;
            }

            Assert.False(thrownHere);
            // Exactly one inner failure is expected, because only the missing file cannot be
            // converted.
            var failure = Assert.Single(exception.InnerExceptions);
            Assert.IsType<InvalidOperationException>(failure);
            Assert.StartsWith("Unable to convert", failure.Message);
            Assert.Contains(missing, failure.Message);
            Assert.True(File.Exists(Path.Combine(folder, "first.png")));
            Assert.True(File.Exists(Path.Combine(folder, "second.png")));
        }

        [Fact]
        public void ConvertRejectsNoPairs()
        {
            Assert.Throws<ArgumentNullException>(() => BatchSvgConverter.Convert(null));
        }
    }
}
