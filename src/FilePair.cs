/*
 * Immutable pair of source and target file names for one conversion. It is serializable so that a
 * batch of pairs can be copied into another application domain.
 */
using System;

namespace Privobex.Svg
{
    [Serializable]
    public struct FilePair
    {
        private readonly string source;
        private readonly string target;

        public FilePair(string sourceFileName, string targetFileName)
        {
            this.source = sourceFileName;
            this.target = targetFileName;
        }

        public string SourceFileName
        {
            get { return this.source; }
        }

        public string TargetFileName
        {
            get { return this.target; }
        }
    }
}
