/*
 * Checks single-file SVG conversion on Windows. It covers bounds shifted to the origin, a written
 * PNG whose size and colours match the drawing, and rejection of blank file names. It also covers
 * transform lists read in order with invariant number parsing, and strokes, closed polygons and
 * gradient fills carried into WPF drawings. Each test writes its own SVG into a fresh temporary
 * folder through SvgFiles.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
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

            // Shapes spans 10 to 70 across and 20 to 80 down, so after the shift X and Y are 0 and
            // both width and height are 60. The precision of 6 tolerates floating-point rounding.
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
                // Pixel 5,5 of the image maps back to 15,25 in the source once the shift of 10
                // across and 20 down is undone, and that point lies inside the red rect.
                new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(5, 5, 1, 1), pixel, 4, 0);
            }

            // Bgra32 stores blue, green, red and alpha in that order, so 0, 0, 255, 255 is opaque
            // red.
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, pixel);
        }

        [WpfFact]
        public void ConvertRejectsEmptyFileNames()
        {
            // A file name of only whitespace counts as empty too, and each overload checks its own
            // argument.
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert(""));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert(" "));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert("", "target.png"));
            Assert.Throws<ArgumentNullException>(() => SvgConverter.Convert("source.svg", ""));
        }

        [WpfFact]
        public void ConvertReadsTransformListsInvariantly()
        {
            var folder = SvgFiles.NewFolder();
            var rect = "<rect width=\"10\" height=\"20\" fill=\"#000000\" transform=\"{0}\"/>";

            var rotated = SvgConverter.Convert(SvgFiles.Write(folder, "rotated.svg", string.Format(rect, "rotate(45) rotate(45)"))).Bounds;
            // Two 45-degree turns add up to 90, which turns a 10 by 20 rect into 20 by 10; the
            // test passes only if both functions in the list are applied.
            Assert.Equal(20, rotated.Width, 6);
            Assert.Equal(10, rotated.Height, 6);

            // The last function is applied first: rotated to 20 by 10, then doubled across.
            var listed = SvgConverter.Convert(SvgFiles.Write(folder, "listed.svg", string.Format(rect, "matrix(2 0 0 1 0 0) rotate(90)"))).Bounds;
            Assert.Equal(40, listed.Width, 6);
            Assert.Equal(10, listed.Height, 6);

            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so reading "0.5" with the current
            // culture would not give one half. The expected 5 by 10 therefore shows that numbers
            // are parsed invariantly.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var scaled = SvgConverter.Convert(SvgFiles.Write(folder, "scaled.svg", string.Format(rect, "matrix(0.5 0 0 0.5 0 0)"))).Bounds;
                Assert.Equal(5, scaled.Width, 6);
                Assert.Equal(10, scaled.Height, 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var translated = SvgFiles.Write(folder, "translated.svg", string.Format(rect, "translate(5,5)"));
            // A translate function in the list makes the whole conversion throw rather than being
            // skipped.
            Assert.Throws<NotSupportedException>(() => SvgConverter.Convert(translated));
        }

        [WpfFact]
        public void ConvertReadsStrokesAndFills()
        {
            var folder = SvgFiles.NewFolder();
            var fileName = SvgFiles.Write(
                folder,
                "shapes.svg",
                "<path d=\"M0,0 L10,0\" stroke=\"#000000\" stroke-width=\"3\"/>" +
                "<polygon points=\"0,0 10,0 10,10\" fill=\"none\" stroke=\"#000000\"/>" +
                "<rect width=\"10\" height=\"10\" fill=\"url(#g)\"/>" +
                "<linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"0\">" +
                "<stop offset=\"0\" style=\"stop-color:#FF0000\"/><stop offset=\"1\" style=\"stop-color:#0000FF\"/>" +
                "</linearGradient>"
            );

            var children = ((DrawingGroup)SvgConverter.Convert(fileName)).Children;

            // The stroke-width of 3 becomes the pen thickness of the first drawing.
            Assert.Equal(3, ((GeometryDrawing)children[0]).Pen.Thickness);
            // The polygon's figure comes out closed even though its fill is none and it has only a
            // stroke.
            Assert.True(PathGeometry.CreateFromGeometry(((GeometryDrawing)children[1]).Geometry).Figures[0].IsClosed);
            var gradient = Assert.IsType<LinearGradientBrush>(((GeometryDrawing)children[2]).Brush);
            Assert.Equal(Colors.Red, gradient.GradientStops[0].Color);
            Assert.Equal(Colors.Blue, gradient.GradientStops[1].Color);

            var missing = SvgFiles.Write(folder, "missing.svg", "<rect width=\"10\" height=\"10\" fill=\"url(#missing)\"/>");
            // A fill that refers to an id not defined in the file makes conversion throw.
            Assert.Throws<ArgumentException>(() => SvgConverter.Convert(missing));
        }
    }
}
