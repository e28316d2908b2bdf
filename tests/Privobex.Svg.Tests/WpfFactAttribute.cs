using System;
using Xunit;

namespace Privobex.Svg.Tests
{
    /// <summary>
    /// A test that needs WPF, which runs on Windows only; elsewhere the test is skipped.
    /// </summary>
    public sealed class WpfFactAttribute : FactAttribute
    {
        public WpfFactAttribute()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                this.Skip = "WPF runs on Windows only.";
        }
    }
}
