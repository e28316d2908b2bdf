using System;
using System.IO;

namespace Privobex.Svg.Tests
{
    /// <summary>
    /// Writes SVG files into a temporary folder of the test's own.
    /// </summary>
    public static class SvgFiles
    {
        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes the content inside an svg root element and returns the file's path.
        /// </summary>
        public static string Write(string folder, string name, string content)
        {
            var fileName = Path.Combine(folder, name);
            File.WriteAllText(
                fileName,
                string.Format(
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\">{0}</svg>",
                    content
                )
            );
            return fileName;
        }
    }
}
