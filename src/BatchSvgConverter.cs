using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text;

namespace Privobex.Svg
{
    /// <summary>
    /// Contains methods to convert a batch of SVG files.
    /// </summary>
    public static class BatchSvgConverter
    {
        /// <summary>
        /// Converts every pair inside a separate application domain that is unloaded afterwards,
        /// even when conversion throws. The pairs are copied into an array first, so the sequence
        /// is enumerated exactly once, in this domain.
        /// </summary>
        public static void Convert(IEnumerable<FilePair> files)
        {
            if (files == null)
                throw new ArgumentNullException("files");

            var domain = AppDomain.CreateDomain(
                "SvgConverter",
                null,
                AppDomain.CurrentDomain.BaseDirectory,
                AppDomain.CurrentDomain.RelativeSearchPath,
                false
            );

            try
            {
                var conversionHost = new ConversionHost { files = files.ToArray() };
                // ConversionHost is serializable, so the host and its pairs are copied into the
                // domain and the callback runs there. The AggregateException thrown by the host
                // reaches the caller here and still passes through the finally block.
                domain.DoCallBack(conversionHost.Convert);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Serializable]
        private sealed class ConversionHost
        {
            public FilePair[] files;

            /// <summary>
            /// Keeps going after a failed file, so one bad input never stops the rest. Each failure
            /// is wrapped with its source name, and all of them are thrown together once the loop
            /// ends.
            /// </summary>
            public void Convert()
            {
                var exceptions = new List<Exception>();
                foreach (var file in files)
                {
                    try
                    {
                        SvgConverter.Convert(file.SourceFileName, file.TargetFileName);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(
                            new InvalidOperationException(
                                string.Format(
                                    "Unable to convert {0}: {1}",
                                    file.SourceFileName,
                                    ex.Message
                                ),
                                ex
                            )
                        );
                    }
                }

                if (exceptions.Count > 0)
                    throw new AggregateException(exceptions);
            }
        }
    }
}
