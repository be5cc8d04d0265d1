using System.Text;

namespace EldaZo;

/// <summary>
/// Captures Console.Out: everything is written through to the original writer unchanged, and each
/// completed line is sent as a print statement. Console.Error is left alone, since the library's
/// own debug output goes there.
/// </summary>
internal static class SailfishPrintCapture
{
    private static readonly object _lock = new();
    private static TextWriter? _original;

    internal static void Install(SailfishConfig config)
    {
        lock (_lock)
        {
            if (_original != null) return;
            _original = Console.Out;
            Console.SetOut(new CaptureWriter(_original, config));
        }
    }

    internal static void Uninstall()
    {
        lock (_lock)
        {
            if (_original == null) return;
            Console.SetOut(_original);
            _original = null;
        }
    }

    private sealed class CaptureWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly SailfishConfig _config;
        private readonly StringBuilder _line = new();

        public CaptureWriter(TextWriter inner, SailfishConfig config)
        {
            _inner = inner;
            _config = config;
        }

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            _inner.Write(value);
            Append(value);
        }

        /// <summary>Write(string) and the WriteLine overloads all arrive here or at Write(char).</summary>
        public override void Write(char[] buffer, int index, int count)
        {
            _inner.Write(buffer, index, count);
            for (var i = index; i < index + count; i++)
                Append(buffer[i]);
        }

        public override void Flush() => _inner.Flush();

        private void Append(char c)
        {
            if (c != '\n')
            {
                _line.Append(c);
                return;
            }
            var line = _line.ToString().TrimEnd('\r');
            _line.Clear();
            Send(line);
        }

        private void Send(string line)
        {
            if (_config.LogIgnoreRegex != null && _config.LogIgnoreRegex.IsMatch(line))
                return;

            var ctx = SailfishContext.Current;
            // A print made while a print is being sent is written through but not captured again.
            if (ctx?.PrintingGuard == true) return;
            if (ctx != null) ctx.PrintingGuard = true;
            try
            {
                SailfishTransmitter.Enqueue("CollectPrintStatements", Mutations.CollectPrintStatements,
                    SailfishTransmitter.MergeVariables(_config, SailfishLogger.LineVariables(line)));
            }
            finally
            {
                if (ctx != null) ctx.PrintingGuard = false;
            }
        }
    }
}
