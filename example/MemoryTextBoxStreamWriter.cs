using System;
using System.IO;
using System.Text;
using PythonEngine;

namespace Example
{
    /// <summary>
    /// Keeps script output in memory: assign Stream to PythonEngine.OutputRedirect and this
    /// writer to PythonEngine.OutputTextWriterRedirect, and GetText reads back what the scripts
    /// wrote since the last ClearText.
    /// </summary>
    public class MemoryTextBoxStreamWriter : TextBoxStreamWriter
    {
        public readonly MemoryStream Stream = new MemoryStream();

        public override Encoding Encoding
        {
            get { return Encoding.ASCII; }
        }

        public override String GetText()
        {
            return Encoding.GetString(Stream.ToArray());
        }

        /// <summary>
        /// Empties the stream and returns the text it held.
        /// </summary>
        public override String ClearText()
        {
            var text = GetText();
            Stream.SetLength(0);
            return text;
        }
    }
}
