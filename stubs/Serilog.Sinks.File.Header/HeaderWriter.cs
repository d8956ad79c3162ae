// Stand-in for HeaderWriter of the Serilog.Sinks.File.Header package, which the registry does
// not serve: file sink hooks that write a header at the top of each log file.
using System;
using System.IO;
using System.Text;

namespace Serilog.Sinks.File.Header
{
    public class HeaderWriter : FileLifecycleHooks
    {
        private readonly Func<string> _headerFactory;
        private readonly bool _alwaysWriteHeader;

        /// <param name="headerFactory">Produces the header text</param>
        /// <param name="alwaysWriteHeader">Writes the header each time a file is opened, not only when it is empty</param>
        public HeaderWriter(Func<string> headerFactory, bool alwaysWriteHeader = false)
        {
            _headerFactory = headerFactory ?? throw new ArgumentNullException(nameof(headerFactory));
            _alwaysWriteHeader = alwaysWriteHeader;
        }

        public override Stream OnFileOpened(Stream underlyingStream, Encoding encoding)
        {
            if (_alwaysWriteHeader || underlyingStream.Length == 0)
            {
                var writer = new StreamWriter(underlyingStream, encoding, 1024, true);
                writer.WriteLine(_headerFactory());
                writer.Flush();
            }

            return underlyingStream;
        }
    }
}
