/*
 * Reads an SVG file as XML and turns a limited set of its elements into a WPF Drawing tree, which
 * can then be rendered to a PNG file. A fresh instance is created for each file. ConvertGroup
 * walks child elements and passes each one to an adapter chosen by its local name; each adapter
 * returns a GeometryDrawing, wrapped in a group when it has a transform, or a nested group. Fill
 * and stroke values become brushes and pens. A url(#id) reference is resolved by searching the
 * children of the element's ancestors and is cached for the life of the instance. Elements without
 * an adapter are skipped, while unsupported paint or transform syntax throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Privobex.Svg
{
    /// <summary>
    /// The constructor is private, so instances exist only inside the static Convert, one per
    /// loaded document, which keeps the resource cache tied to a single XML tree.
    /// </summary>
    public sealed class SvgConverter
    {
        /// <summary>
        /// Used to find the svg root and the gradient stop elements; all other lookups use local
        /// names or unqualified attributes.
        /// </summary>
        private static readonly XNamespace SVG = XNamespace.Get("http://www.w3.org/2000/svg");
        /// <summary>
        /// The href of a use element is read only in this namespace, so an unprefixed href
        /// attribute is not found.
        /// </summary>
        private static readonly XNamespace XLink = XNamespace.Get("http://www.w3.org/1999/xlink");

        /// <summary>
        /// Keyed by local name, so the namespace of a child element is not checked; ConvertGroup
        /// skips any name that is not listed here.
        /// </summary>
        private readonly Dictionary<string, Func<XElement, Drawing>> adapters;

        /// <summary>
        /// Cache of resolved paint servers, keyed first by the ancestor element whose direct child
        /// carried the id, then by the id. It lasts as long as the converter instance, so repeated
        /// url references reuse one frozen brush.
        /// </summary>
        private readonly Dictionary<XElement, Dictionary<string, object>> resources = new Dictionary<XElement, Dictionary<string, object>>();

        private SvgConverter()
        {
            this.adapters = new Dictionary<string, Func<XElement, Drawing>>()
            {
                {"g", ConvertGroup},
                {"path", ConvertPath},
                {"circle", ConvertCircle},
                {"rect", ConvertRect},
                {"polygon", ConvertPolygon},
                {"text", ConvertText},
                {"use", ConvertUse}
            };
        }

        /// <summary>
        /// Returns the whole document as one group whose content is moved so that its top-left
        /// corner sits at the origin.
        /// </summary>
        public static Drawing Convert(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException("fileName");

            var document = XDocument.Load(fileName);
            var converter = new SvgConverter();
            // The root must be an svg element in the SVG namespace; its children are converted
            // like those of any group.
            var group = converter.ConvertGroup(document.Element(SVG + "svg"));

            // Normalize drawing bounds to pixel boundries.
            group.Transform = new TranslateTransform(-group.Bounds.X, -group.Bounds.Y);

            // Example: content bounds starting at (12, 8) get a translation of (-12, -8), so
            // Bounds then starts at 0,0 and its width and height give the bitmap size.
            return group;
        }

        /// <summary>
        /// The PNG's pixel size equals the drawing's bounds, because at 96 DPI one WPF unit is one
        /// pixel.
        /// </summary>
        public static void Convert(string sourceFileName, string targetFileName)
        {
            if (string.IsNullOrWhiteSpace(sourceFileName))
                throw new ArgumentNullException("sourceFileName");
            if (string.IsNullOrWhiteSpace(targetFileName))
                throw new ArgumentNullException("targetFileName");

            var drawing = Convert(sourceFileName);

            var visual = new DrawingVisual();
            // The context has to be closed before rendering, because Close commits the drawn
            // content to the visual.
            var visualContext = visual.RenderOpen();
            visualContext.DrawDrawing(drawing);
            visualContext.Close();

            // Can only render integer-size bitmaps.
            var size = drawing.Bounds;
            // Example: bounds of 100.7 by 50.2 give a 100 by 50 bitmap; the cast truncates, so
            // content past the last whole pixel is cut off.
            var bitmap =
                new RenderTargetBitmap(
                    (int)size.Width,
                    (int)size.Height,
                    96,
                    96,
                    PixelFormats.Pbgra32
                );

            bitmap.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites an existing target file.
            using (var stream = File.Create(targetFileName))
                encoder.Save(stream);
        }

        /// <summary>
        /// Used for the root, for nested g elements and for the targets of use elements. Children
        /// are added in document order, so later siblings draw on top of earlier ones.
        /// </summary>
        private DrawingGroup ConvertGroup(XElement group)
        {
            var result = new DrawingGroup();

            foreach (var childElement in group.Elements())
            {
                Func<XElement, Drawing> adapter;
                // An element with no adapter is skipped together with its whole subtree, without
                // an error.
                if (adapters.TryGetValue(childElement.Name.LocalName, out adapter))
                {
                    result.Children.Add(adapter(childElement));
                }
            }

            return result;
        }

        /// <summary>
        /// The element's text content, joined from all descendants, becomes outline geometry.
        /// font-family and font-size are read only as attributes, and a missing font-size makes the
        /// cast throw. x and y are not read, so the position comes only from the transform
        /// attribute.
        /// </summary>
        private GeometryDrawing ConvertText(XElement text)
        {
            var brush = ConvertBrush(text);
            var formattedText = new FormattedText((string)text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface((string)text.Attribute("font-family")), (double)text.Attribute("font-size"), brush);
            var geometry = formattedText.BuildGeometry(new Point(0, 0));
            var transform = new TransformGroup();
            // Group children apply in order, so this vertical offset comes before the element's
            // own transform.
            transform.Children.Add(new TranslateTransform(0, (formattedText.Baseline - formattedText.Height) * 2.5));
            // Unlike CreateGeometryDrawing, the transform is set on the geometry itself rather
            // than on a wrapping group.
            transform.Children.Add(ConvertTransform((string)text.Attribute("transform") ?? string.Empty));
            geometry.Transform = transform;

            return new GeometryDrawing
            {
                Geometry = geometry,
                Brush = brush,
                Pen = ConvertPen(text)
            };
        }

        private Drawing ConvertPolygon(XElement polygon)
        {
            // The points list becomes path markup by adding a leading move command and a closing
            // command. For example, "0,0 10,0 10,10" becomes "M0,0 10,0 10,10Z", and the
            // coordinates after the first are read as implicit line segments.
            var geometry = Geometry.Parse("M" + (string)polygon.Attribute("points") + "Z");
            return CreateGeometryDrawing(polygon, geometry);
        }

        private Drawing ConvertRect(XElement rect)
        {
            // x and y default to 0. width and height are required, and a missing one makes the
            // explicit cast throw.
            var x = (double?)rect.Attribute("x") ?? 0;
            var y = (double?)rect.Attribute("y") ?? 0;
            var width = (double)rect.Attribute("width");
            var height = (double)rect.Attribute("height");

            var geometry = new RectangleGeometry(new Rect(x, y, width, height));

            return CreateGeometryDrawing(rect, geometry);
        }

        private Drawing ConvertCircle(XElement circle)
        {
            // All three attributes are required; the two equal radii make the ellipse a circle.
            var cx = (double)circle.Attribute("cx");
            var cy = (double)circle.Attribute("cy");
            var r = (double)circle.Attribute("r");

            var geometry = new EllipseGeometry(new Point(cx, cy), r, r);

            return CreateGeometryDrawing(circle, geometry);
        }

        private Drawing ConvertPath(XElement path)
        {
            var pathData = (string)path.Attribute("d");
            // The d text is read with WPF path markup syntax, and data that syntax cannot read
            // makes Parse throw.
            var geometry = Geometry.Parse(pathData);

            return CreateGeometryDrawing(path, geometry);
        }

        /// <summary>
        /// Replaces a use element with a fresh conversion of the children of the element named by
        /// xlink:href, so each use gets its own drawing objects.
        /// </summary>
        private DrawingGroup ConvertUse(XElement use)
        {
            var targetId = use.Attribute(XLink + "href").Value.TrimStart('#');
            // The target is looked for among the direct children of each ancestor of the use
            // element, nearest ancestor first.
            var link = FindById(use, targetId);
            var group = ConvertGroup(link);
            var placement = new TransformGroup();
            // Each axis is scaled by the requested size over the content size, and a missing width
            // or height gives a factor of 1. Example: content 20 wide with width 40 is scaled by
            // 2.
            placement.Children.Add(new ScaleTransform(((double?)use.Attribute("width") ?? group.Bounds.Width) / group.Bounds.Width, ((double?)use.Attribute("height") ?? group.Bounds.Height) / group.Bounds.Height));
            // The x and y offset is applied after the scale, so it is not scaled with the content.
            placement.Children.Add(new TranslateTransform((double?)use.Attribute("x") ?? 0, (double?)use.Attribute("y") ?? 0));
            placement.Children.Add(ConvertTransform((string)use.Attribute("transform") ?? string.Empty));
            // Keeps any transform already present on the group and applies it before the
            // scale, translate and attribute transform of this element.
            if (group.Transform == null)
            {
                group.Transform = placement;
            }
            else
            {
                var combined = new TransformGroup();
                combined.Children.Add(group.Transform);
                combined.Children.Add(placement);
                group.Transform = combined;
            }

            return group;
        }

        /// <summary>
        /// An empty string gives an empty group, which is the identity. Only matrix and rotate are
        /// read; any other function name, such as translate or scale, throws NotSupportedException.
        /// </summary>
        private Transform ConvertTransform(string text)
        {
            var result = new TransformGroup();
            // Group 1 holds the function name. Each argument becomes one capture of group 2. Each
            // function is inserted first, so the last one in the list is applied first.
            foreach (Match match in Regex.Matches(text, @"(?<1>\w+)\(((?<2>[^,\s)]+)[\s,]*)+\)", RegexOptions.ExplicitCapture))
            {
                var name = match.Groups[1].Value;
                Transform transform;
                if (name == "matrix")
                {
                    // Uses all six matrix arguments in order. Fewer than six arguments make the
                    // indexing throw.
                    transform = new MatrixTransform(
                        double.Parse(match.Groups[2].Captures[0].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Captures[1].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Captures[2].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Captures[3].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Captures[4].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Captures[5].Value, CultureInfo.InvariantCulture)
                    );
                }
                else if (name == "rotate")
                {
                    // Three arguments rotate by the angle about the point (cx, cy), and one
                    // argument rotates about the origin. SVG and RotateTransform both use degrees.
                    if (match.Groups[2].Captures.Count >= 3)
                    {
                        transform = new RotateTransform(
                            double.Parse(match.Groups[2].Captures[0].Value, CultureInfo.InvariantCulture),
                            double.Parse(match.Groups[2].Captures[1].Value, CultureInfo.InvariantCulture),
                            double.Parse(match.Groups[2].Captures[2].Value, CultureInfo.InvariantCulture)
                        );
                    }
                    else
                    {
                        transform = new RotateTransform(
                            double.Parse(match.Groups[2].Captures[0].Value, CultureInfo.InvariantCulture)
                        );
                    }
                }
                else
                    throw new NotSupportedException();

                // Example: "rotate(30) matrix(1,0,0,1,5,5)" yields the children [matrix, rotate].
                result.Children.Insert(0, transform);
            }

            return result;
        }

        /// <summary>
        /// The fill becomes the brush and the stroke becomes the pen, each null when absent.
        /// GeometryDrawing has no transform of its own, so a transform attribute wraps it in a
        /// DrawingGroup.
        /// </summary>
        private Drawing CreateGeometryDrawing(XElement element, Geometry geometry)
        {
            var result = new GeometryDrawing
            {
                Geometry = geometry,
                Brush = this.ConvertBrush(element),
                Pen = this.ConvertPen(element)
            };

            var transformSource = (string)element.Attribute("transform");
            if (string.IsNullOrWhiteSpace(transformSource)) return result;

            var group = new DrawingGroup();
            group.Children.Add(result);
            group.Transform = ConvertTransform(transformSource);
            return group;
        }

        /// <summary>
        /// A missing stroke returns null, so the shape has no outline. The stroke value goes
        /// through the same brush parsing as fill, so hex colors and url references both work. The
        /// width defaults to 1, and the miter limit keeps the Pen default when absent.
        /// </summary>
        private Pen ConvertPen(XElement context)
        {
            var stroke = (string)context.Attribute("stroke");
            if (string.IsNullOrEmpty(stroke)) return null;

            var miterLimit = (double?)context.Attribute("stroke-miterlimit");
            var width = (double?)context.Attribute("stroke-width") ?? 1;
            var pen = new Pen(this.ConvertBrush(context, stroke), width);
            if (miterLimit != null)
                pen.MiterLimit = miterLimit.Value;

            return pen;
        }

        /// <summary>
        /// fill is read only from the attribute, never from a style attribute.
        /// </summary>
        private Brush ConvertBrush(XElement context)
        {
            var fill = (string)context.Attribute("fill");
            return this.ConvertBrush(context, fill);
        }

        private Brush ConvertBrush(XElement context, string fill)
        {

            // An absent value or none gives null. A value starting with # is parsed by
            // ColorConverter. Anything else must be exactly url(#id), so other forms, such as
            // color names, throw ArgumentException.
            if (string.IsNullOrEmpty(fill) || fill == "none")
                return null;
            else if (fill.StartsWith("#"))
                return new SolidColorBrush((Color)new ColorConverter().ConvertFrom(fill));
            else
            {
                var match = Regex.Match(fill, @"^url\(#(?<1>[^\)]+)\)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
                if (!match.Success)
                    throw new ArgumentException();

                // An id that no ancestor scope resolves also throws ArgumentException.
                var brush = (Brush)this.FindResource(context, match.Groups[1].Value);
                if (brush == null)
                    throw new ArgumentException();

                return brush;
            }
        }

        /// <summary>
        /// Walks up the ancestors, nearest first. At each scope it checks the cache, then the
        /// scope's direct children for a matching id; a match is converted, cached under that scope
        /// and returned. Only linearGradient is supported, and another element with that id throws
        /// InvalidOperationException. Returns null when no ancestor holds the id.
        /// </summary>
        private object FindResource(XElement context, string id)
        {
            for (var scope = context.Parent; scope != null; scope = scope.Parent)
            {
                Dictionary<string, object> resourcesForScope;
                object resource;
                if (this.resources.TryGetValue(scope, out resourcesForScope)
                    && resourcesForScope.TryGetValue(id, out resource))
                {
                    return resource;
                }

                var reference = scope.Elements().FirstOrDefault(e => ((string)e.Attribute("id")) == id);
                if (reference != null)
                {
                    if (reference.Name.LocalName == "linearGradient")
                        resource = ConvertLinearGradientBrush(reference);
                    else
                        throw new InvalidOperationException();

                    // resourcesForScope is null here only when this scope had no cache entry yet.
                    if (resourcesForScope == null)
                    {
                        resourcesForScope = new Dictionary<string, object>();
                        this.resources.Add(scope, resourcesForScope);
                    }

                    resourcesForScope.Add(id, resource);
                    return resource;
                }
            }

            return null;
        }

        /// <summary>
        /// Without userSpaceOnUse the brush keeps its default relative mapping, where points are
        /// fractions of the painted shape's bounds. x1, y1, x2, y2 and each offset are required
        /// numbers.
        /// </summary>
        private static LinearGradientBrush ConvertLinearGradientBrush(XElement linearGradient)
        {
            var result = new LinearGradientBrush();
            if ((string)linearGradient.Attribute("gradientUnits") == "userSpaceOnUse")
                result.MappingMode = BrushMappingMode.Absolute;

            result.StartPoint = new Point((double)linearGradient.Attribute("x1"), (double)linearGradient.Attribute("y1"));
            result.EndPoint = new Point((double)linearGradient.Attribute("x2"), (double)linearGradient.Attribute("y2"));
            // Stops are added in document order, and stop-color may come from an attribute or from
            // the style attribute.
            foreach (var stop in linearGradient.Elements(SVG + "stop"))
            {
                result.GradientStops.Add(
                    new GradientStop(
                       (Color)new ColorConverter().ConvertFromInvariantString(ReadAttribute(stop, "stop-color")),
                       (double)stop.Attribute("offset")
                    )
                );
            }

            // Freezing makes the cached brush read-only, so one instance can be shared by every
            // element that references it.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Returns the attribute value when it is non-empty, otherwise the value after "name:" in
        /// style, stopping at a semicolon or whitespace. Example: stop-color with style
        /// "stop-color:#336699;stop-opacity:1" returns "#336699". Returns null when neither source
        /// has a value.
        /// </summary>
        private static string ReadAttribute(XElement element, string name)
        {
            var result = (string)element.Attribute(name);
            if (!string.IsNullOrEmpty(result)) return result;

            var style = (string)element.Attribute("style");
            if (string.IsNullOrEmpty(style)) return null;

            var match = Regex.Match(
                style,
                Regex.Escape(name) + @"\s*:\s*(?<1>[^;\s]*)",
                RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant
            );
            if (!match.Success) return null;

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Searches only the direct children of each ancestor, nearest first, so a target nested
        /// deeper inside a sibling group is not found. Returns null when no ancestor has the id.
        /// </summary>
        private static XElement FindById(XElement context, string id)
        {
            for (var scope = context.Parent; scope != null; scope = scope.Parent)
            {
                var reference = scope.Elements().FirstOrDefault(e => ((string)e.Attribute("id")) == id);
                if (reference != null)
                    return reference;
            }

            return null;
        }
    }
}
