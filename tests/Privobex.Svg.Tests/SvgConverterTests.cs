using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xunit;

namespace Privobex.Svg.Tests
{
    public class SvgConverterTests
    {
        /// <summary>
        /// Spans 10 to 70 across and 20 to 80 down, with red at 15, 25.
        /// </summary>
        private const string Shapes =
            "<rect x=\"10\" y=\"20\" width=\"30\" height=\"40\" fill=\"#FF0000\"/>" +
            "<circle cx=\"60\" cy=\"70\" r=\"10\" fill=\"#00FF00\"/>";

        [WpfFact]
        public void ConvertMovesTheDrawingsBoundsToTheOrigin()
        {
            var fileName = SvgFiles.Write(SvgFiles.NewFolder(), "shapes.svg", Shapes);

            var bounds = SvgConverter.Convert(fileName).Bounds;

            Assert.Equal(0, bounds.X, 6);
            Assert.Equal(0, bounds.Y, 6);
            Assert.Equal(60, bounds.Width, 6);
            Assert.Equal(60, bounds.Height, 6);
        }

        [WpfFact]
        public void ConvertWritesAPngOfTheDrawingsSize()
        {
            var folder = SvgFiles.NewFolder();
            var targetFileName = Path.Combine(folder, "shapes.png");

            SvgConverter.Convert(SvgFiles.Write(folder, "shapes.svg", Shapes), targetFileName);

            var pixel = new byte[4];
            using (var stream = File.OpenRead(targetFileName))
            {
                var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                Assert.Equal(60, frame.PixelWidth);
                Assert.Equal(60, frame.PixelHeight);
                new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(5, 5, 1, 1), pixel, 4, 0);
            }

            Assert.Equal(new byte[] { 0, 0, 255, 255 }, pixel);
        }

        [WpfFact]
        public void ConvertRejectsEmptyFileNames()
        {
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert(""));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert(" "));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert("", "target.png"));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert("source.svg", ""));
        }
    }
}
