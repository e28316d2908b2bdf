using System;
using System.IO;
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

            var exception = Assert.Throws<AggregateException>(() => BatchSvgConverter.Convert(new[]
            {
                new FilePair(SvgFiles.Write(folder, "first.svg", rect), Path.Combine(folder, "first.png")),
                new FilePair(missing, Path.Combine(folder, "missing.png")),
                new FilePair(SvgFiles.Write(folder, "second.svg", rect), Path.Combine(folder, "second.png"))
            }));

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
